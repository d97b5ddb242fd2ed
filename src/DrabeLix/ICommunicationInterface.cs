/*
 * Declares a channel that opens, closes, writes bytes or text lines, and reads lines with a
 * timeout.
 */
namespace DrabeLix
{
    public interface ICommunicationInterface
    {
        bool    open();
        void    close();
        void    Write(byte[] buffer, int offset, int count);
        string  ReadLineConvertBytes(int timeout);
        void    WriteLine(string text);
    }
}
