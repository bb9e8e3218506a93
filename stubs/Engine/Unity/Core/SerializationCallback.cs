// Stand-in for UnityEngine.ISerializationCallbackReceiver: the interface; the stand-in serializer does not call it yet.
namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }
}
