namespace Belnevo.Common;

/// 64 genişlikli kayan yeniden oynatma penceresi. Varsayılan değeri taze bir penceredir.
internal struct ReplayWindow
{
    private bool _any;
    private uint _top;
    private ulong _seen; // bit i: _top - i kabul edildi

    public bool Accept(uint seq)
    {
        if (!_any)
        {
            _any = true; _top = seq; _seen = 1;
            return true;
        }
        if (seq > _top)
        {
            uint shift = seq - _top;
            _seen = shift >= 64 ? 1 : (_seen << (int)shift) | 1;
            _top = seq;
            return true;
        }
        uint back = _top - seq;
        if (back >= 64) return false;
        ulong bit = 1UL << (int)back;
        if ((_seen & bit) != 0) return false;
        _seen |= bit;
        return true;
    }
}
