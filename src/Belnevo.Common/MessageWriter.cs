namespace Belnevo.Common;

/// Bir akışa çerçeveli mesaj yazar; iki iş parçacığının çerçeveleri iç içe geçmez.
public sealed class MessageWriter
{
    private readonly Stream _s;
    private readonly object _gate = new();

    public MessageWriter(Stream s) => _s = s;

    public void Send(Msg type, byte[] payload)
    {
        var frame = MsgIO.Frame(type, payload);
        lock (_gate)
        {
            _s.Write(frame);
            _s.Flush();
        }
    }
}
