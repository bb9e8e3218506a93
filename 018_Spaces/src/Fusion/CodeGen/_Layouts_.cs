/*
 * Maps typed values onto raw byte buffers. Each struct reads and writes elements of one type by
 * its index, with a fixed stride of four bytes times its word count. Float, Vector2, Vector3 and
 * Quaternion are stored as scaled 32-bit integers and pass through ReadWriteUtilsForWeaver on
 * writes and on most reads. Color, Rect and the 128-capacity NetworkString are copied byte for
 * byte. Each struct holds no instance state, so GetInstance can share one boxed default through a
 * static field.
 */
namespace Fusion.CodeGen {
  using Fusion;
  using System;
  using System.Runtime.CompilerServices;
  using UnityEngine;
  
  /// <summary>
  /// Stores one float per 4-byte word as an integer. Reads multiply that integer by 0.001, so
  /// results come in steps of a thousandth.
  /// </summary>
  internal unsafe struct FloatReaderWriter : Fusion.CodeGen.IElementReaderWriter<System.Single> {
    /// <summary>
    /// Set lazily by GetInstance. Assigning the struct to this interface-typed field boxes it, so
    /// every later call returns that same boxed object.
    /// </summary>
    public static Fusion.CodeGen.IElementReaderWriter<System.Single> Instance;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe System.Single Read(byte* data, int index) {
      // Example: index 3 reads the int at byte offset 12. A stored 1500 reads back as 1.5.
      return (*((System.Int32*)(data + (index * 4)))) * 0.001F;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe ref System.Single ReadRef(byte* data, int index) {
      // No float exists in the buffer to point at, only its scaled integer, so a reference cannot
      // be handed out.
      throw new System.NotSupportedException("Only supported for trivially copyable types. System.Single is not trivially copyable.");
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void Write(byte* data, int index, System.Single val) {
      // 999.99994F is the float reciprocal of the 0.001F read scale, which keeps Write and Read as
      // counterparts.
      ReadWriteUtilsForWeaver.WriteFloat(((System.Int32*)(data + (index * 4))), 999.99994F, val);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetElementWordCount() {
      return 1;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Fusion.CodeGen.IElementReaderWriter<System.Single> GetInstance() {
      // The null check runs only once per struct type. After the first call, Instance is already
      // set.
      if ((Instance == null)) {
        Instance = default(FloatReaderWriter);
      }
      
      return Instance;
    }
  }
  
  internal unsafe struct Vector2ReaderWriter : Fusion.CodeGen.IElementReaderWriter<UnityEngine.Vector2> {
    public static Fusion.CodeGen.IElementReaderWriter<UnityEngine.Vector2> Instance;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe UnityEngine.Vector2 Read(byte* data, int index) {
      // Each element spans 8 bytes, two scaled ints for x and y. Example: index 2 starts at offset
      // 16.
      return ReadWriteUtilsForWeaver.ReadVector2(((System.Int32*)(data + (index * 8))), 0.001F);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe ref UnityEngine.Vector2 ReadRef(byte* data, int index) {
      throw new System.NotSupportedException("Only supported for trivially copyable types. UnityEngine.Vector2 is not trivially copyable.");
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void Write(byte* data, int index, UnityEngine.Vector2 val) {
      // Uses the same 999.99994F and 0.001F scale pair as the float writer.
      ReadWriteUtilsForWeaver.WriteVector2(((System.Int32*)(data + (index * 8))), 999.99994F, val);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetElementWordCount() {
      return 2;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Fusion.CodeGen.IElementReaderWriter<UnityEngine.Vector2> GetInstance() {
      if ((Instance == null)) {
        Instance = default(Vector2ReaderWriter);
      }
      
      return Instance;
    }
  }
  
  internal unsafe struct Vector3ReaderWriter : Fusion.CodeGen.IElementReaderWriter<UnityEngine.Vector3> {
    public static Fusion.CodeGen.IElementReaderWriter<UnityEngine.Vector3> Instance;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe UnityEngine.Vector3 Read(byte* data, int index) {
      // Each element spans 12 bytes, three words, so index 2 starts at offset 24. This matches the
      // word count of 3.
      return ReadWriteUtilsForWeaver.ReadVector3(((System.Int32*)(data + (index * 12))), 0.001F);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe ref UnityEngine.Vector3 ReadRef(byte* data, int index) {
      throw new System.NotSupportedException("Only supported for trivially copyable types. UnityEngine.Vector3 is not trivially copyable.");
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void Write(byte* data, int index, UnityEngine.Vector3 val) {
      // The index is multiplied by 12 here as in Read, so reads and writes address the same
      // element.
      ReadWriteUtilsForWeaver.WriteVector3(((System.Int32*)(data + (index * 12))), 999.99994F, val);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetElementWordCount() {
      return 3;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Fusion.CodeGen.IElementReaderWriter<UnityEngine.Vector3> GetInstance() {
      if ((Instance == null)) {
        Instance = default(Vector3ReaderWriter);
      }
      
      return Instance;
    }
  }
  
  internal unsafe struct ColorReaderWriter : Fusion.CodeGen.IElementReaderWriter<UnityEngine.Color> {
    public static Fusion.CodeGen.IElementReaderWriter<UnityEngine.Color> Instance;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe UnityEngine.Color Read(byte* data, int index) {
      // The 16 bytes are reinterpreted directly as a Color, with no scaling. Components keep full
      // float precision, unlike the quantized vector types.
      return *((UnityEngine.Color*)(data + (index * 16)));
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void Write(byte* data, int index, UnityEngine.Color val) {
      *((UnityEngine.Color*)(data + (index * 16))) = val;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetElementWordCount() {
      return 4;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Fusion.CodeGen.IElementReaderWriter<UnityEngine.Color> GetInstance() {
      if ((Instance == null)) {
        Instance = default(ColorReaderWriter);
      }
      
      return Instance;
    }
  }
  
  internal unsafe struct RectReaderWriter : Fusion.CodeGen.IElementReaderWriter<UnityEngine.Rect> {
    public static Fusion.CodeGen.IElementReaderWriter<UnityEngine.Rect> Instance;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe UnityEngine.Rect Read(byte* data, int index) {
      // Raw 16-byte copy, like Color. Its word count of 4 must stay in step with the 16-byte
      // stride.
      return *((UnityEngine.Rect*)(data + (index * 16)));
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void Write(byte* data, int index, UnityEngine.Rect val) {
      *((UnityEngine.Rect*)(data + (index * 16))) = val;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetElementWordCount() {
      return 4;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Fusion.CodeGen.IElementReaderWriter<UnityEngine.Rect> GetInstance() {
      if ((Instance == null)) {
        Instance = default(RectReaderWriter);
      }
      
      return Instance;
    }
  }
  
  internal unsafe struct QuaternionReaderWriter : Fusion.CodeGen.IElementReaderWriter<UnityEngine.Quaternion> {
    public static Fusion.CodeGen.IElementReaderWriter<UnityEngine.Quaternion> Instance;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe UnityEngine.Quaternion Read(byte* data, int index) {
      // Four scaled ints per element, 16 bytes. Decoding goes through the helper with the 0.001
      // scale, as for the vectors.
      return ReadWriteUtilsForWeaver.ReadQuaternion(((System.Int32*)(data + (index * 16))), 0.001F);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe ref UnityEngine.Quaternion ReadRef(byte* data, int index) {
      // Stored as integers, so no Quaternion exists in the buffer to reference.
      throw new System.NotSupportedException("Only supported for trivially copyable types. UnityEngine.Quaternion is not trivially copyable.");
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void Write(byte* data, int index, UnityEngine.Quaternion val) {
      ReadWriteUtilsForWeaver.WriteQuaternion(((System.Int32*)(data + (index * 16))), 999.99994F, val);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetElementWordCount() {
      return 4;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Fusion.CodeGen.IElementReaderWriter<UnityEngine.Quaternion> GetInstance() {
      if ((Instance == null)) {
        Instance = default(QuaternionReaderWriter);
      }
      
      return Instance;
    }
  }
  
  internal unsafe struct NetworkStringReaderWriter : Fusion.CodeGen.IElementReaderWriter<NetworkString<_128>> {
    public static Fusion.CodeGen.IElementReaderWriter<NetworkString<_128>> Instance;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe NetworkString<_128> Read(byte* data, int index) {
      // Each string element occupies 516 bytes. Example: index 2 starts at offset 1032. The struct
      // is copied whole, with no scaling.
      return *((NetworkString<_128>*)(data + (index * 516)));
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void Write(byte* data, int index, NetworkString<_128> val) {
      *((NetworkString<_128>*)(data + (index * 516))) = val;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetElementWordCount() {
      // 129 words times 4 bytes gives the 516-byte stride used by Read and Write. Changing one
      // means changing the other.
      return 129;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Fusion.CodeGen.IElementReaderWriter<NetworkString<_128>> GetInstance() {
      if ((Instance == null)) {
        Instance = default(NetworkStringReaderWriter);
      }
      
      return Instance;
    }
  }
}
