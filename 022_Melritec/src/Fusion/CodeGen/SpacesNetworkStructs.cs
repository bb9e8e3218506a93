/*
 * Defines the fixed memory layouts that the networking layer reads and writes for this project's
 * synced state, plus two element accessors for arrays of uint and NetworkBool. Every struct uses
 * explicit layout with a byte Size equal to four times the number in its weaved attribute, so each
 * value fills whole 4-byte words. The accessors treat a raw buffer as a run of such words: element
 * i starts at byte i*4, and each element counts as one word. Each accessor hands out a single
 * cached boxed instance through GetInstance.
 */
using System.Runtime.InteropServices;
using Fusion;
using Fusion.CodeGen;
using UnityEngine;

namespace Fusion.CodeGen
{
    /// <summary>
    /// Write stores the uint through an int pointer, and the cast keeps the same 32 bits, so Read
    /// returns exactly the value written. GetInstance creates the cached instance on its first call
    /// and returns that same object afterwards.
    /// </summary>
    internal struct UIntElementReaderWriter : IElementReaderWriter<uint> { public static IElementReaderWriter<uint> Instance; [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] public unsafe uint Read(byte* data, int index) => *(uint*)(data + index * 4); [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] public unsafe void Write(byte* data, int index, uint val) { *(int*)(data + index * 4) = (int)val; } [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] public int GetElementWordCount() => 1; [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] public static IElementReaderWriter<uint> GetInstance() { if (Instance == null) Instance = default(UIntElementReaderWriter); return Instance; } }
}
namespace Fusion.CodeGen
{
    /// <summary>
    /// Each NetworkBool is given a full 4-byte word, so element 3 starts at byte 12 for both Read
    /// and Write.
    /// </summary>
    internal struct NetworkBoolElementReaderWriter : IElementReaderWriter<NetworkBool> { public static IElementReaderWriter<NetworkBool> Instance; [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] public unsafe NetworkBool Read(byte* data, int index) => *(NetworkBool*)(data + index * 4); [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] public unsafe void Write(byte* data, int index, NetworkBool val) { *(NetworkBool*)(data + index * 4) = val; } [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] public int GetElementWordCount() => 1; [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] public static IElementReaderWriter<NetworkBool> GetInstance() { if (Instance == null) Instance = default(NetworkBoolElementReaderWriter); return Instance; } }
}
namespace Melritec.Spaces
{
	/// <summary>
	/// The bool at offset 0 is padded out to the 4-byte Size, giving the single word.
	/// </summary>
	[NetworkStructWeaved(1)]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 4)]
	public unsafe struct NetworkFlipSwitchStruct : INetworkStruct {
		[FieldOffset(0)]
		public bool isFlippedUp;
	}
}
namespace Melritec.Spaces
{
	/// <summary>
	/// Six words, 24 bytes: each bool gets its own 4-byte slot at offsets 0 and 4, and the Color's
	/// four floats fill bytes 8 to 23.
	/// </summary>
	[NetworkStructWeaved(6)]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 24)]
	public unsafe struct NetworkHighlightStruct : INetworkStruct {
		[FieldOffset(0)]
		public bool isMarked;
		[FieldOffset(4)]
		public bool hasColor;
		[FieldOffset(8)]
		public UnityEngine.Color color;
	}
}
namespace Melritec.Spaces
{
	/// <summary>
	/// The three floats of the Vector3 make up the whole 12 bytes, matching the count of 3.
	/// </summary>
	[NetworkInputWeaved(3)]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 12)]
	public unsafe struct NetworkInputData : INetworkInput {
		[FieldOffset(0)]
		public UnityEngine.Vector3 direction;
	}
}
namespace Melritec.Spaces
{
	[NetworkStructWeaved(1)]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 4)]
	public unsafe struct NetworkInteractableStruct : INetworkStruct {
		[FieldOffset(0)]
		public bool isInteractable;
	}
}
namespace Melritec.Spaces
{
	[NetworkStructWeaved(1)]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 4)]
	public unsafe struct NetworkKinematicPullableStruct : INetworkStruct {
		[FieldOffset(0)]
		public float distance;
	}
}
namespace Melritec.Spaces
{
	[NetworkStructWeaved(1)]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 4)]
	public unsafe struct NetworkPressableStruct : INetworkStruct {
		[FieldOffset(0)]
		public bool isPressed;
	}
}
namespace Melritec.Spaces
{
	/// <summary>
	/// Four ints laid end to end at offsets 0, 4, 8 and 12 give 16 bytes, or four words.
	/// </summary>
	[NetworkStructWeaved(4)]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 16)]
	public unsafe struct NetworkQuizStruct : INetworkStruct {
		[FieldOffset(0)]
		public int randomSeed;
		[FieldOffset(4)]
		public int quizAttempts;
		[FieldOffset(8)]
		public int questionIndex;
		[FieldOffset(12)]
		public int answerIndex;
	}
}
namespace Melritec.Spaces
{
	[NetworkStructWeaved(1)]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 4)]
	public unsafe struct NetworkRotatableStruct : INetworkStruct {
		[FieldOffset(0)]
		public float totalTurnAngle;
	}
}
namespace Melritec.Spaces
{
	/// <summary>
	/// The uint id takes the first word and the bool the second, for 8 bytes in all.
	/// </summary>
	[NetworkStructWeaved(2)]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 8)]
	public unsafe struct NetworkSnapFieldStruct : INetworkStruct {
		[FieldOffset(0)]
		public uint snappedObjectId;
		[FieldOffset(4)]
		public bool isLocked;
	}
}
namespace Melritec.Spaces
{
	/// <summary>
	/// Position takes bytes 0-11, the Quaternion's four floats 12-27, scale 28-39 and the bool the
	/// last word at 40-43, so 44 bytes make 11 words. Changing any field's size means the later
	/// offsets, the Size and the weaved count must all change together.
	/// </summary>
	[NetworkStructWeaved(11)]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 44)]
	public unsafe struct NetworkTransformStruct : INetworkStruct {
		[FieldOffset(0)]
		public UnityEngine.Vector3 position;
		[FieldOffset(12)]
		public UnityEngine.Quaternion rotation;
		[FieldOffset(28)]
		public UnityEngine.Vector3 scale;
		[FieldOffset(40)]
		public bool isGrabbed;
	}
}
