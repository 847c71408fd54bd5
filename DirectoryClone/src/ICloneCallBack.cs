/*
 * Declares callbacks that each receive a message for errors or received data.
 */
namespace DirectoryClone
{
    public interface ICloneCallBack
    {
        void OnError(string message);
        void OnDataReceived(string message);
    }
}
