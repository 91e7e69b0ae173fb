namespace Pritatro.Common.Communication.CommunicationPipe
{
    /// <summary>
    /// Sends and receives report counts instead of throwing, so callers branch on the sign of the
    /// result.
    /// </summary>
    public interface ICommunicationPipe
    {
        bool OpenPort();

        void ClosePort();

        /// <returns>the count sent, or less than 0 on failure</returns>
        int SendData(byte[] buffer, int offset, int count);

        /// <returns>exactly <paramref name="count"/>, 0 on timeout, or less than 0 on failure</returns>
        int ReceiveData(byte[] buffer, int offset, int count);
    }
}
