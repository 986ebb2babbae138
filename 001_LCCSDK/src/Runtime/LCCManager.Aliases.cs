namespace RensaVia
{
    // The name the export code calls LCCManager by, joined to the member that does that work.
    public partial class LCCManager
    {
        internal void SetBusy(bool value) => SetSuppressFlag(value);
    }
}
