namespace CyteVo.Licensing
{
    // One driver's presence note, as FfWake.ReadPresent reads it.
    public sealed class PresentDriver
    {
        public int Product;
        public bool Licensed;
        public long Ticks;
        public string Version = "";
        public string Status = "";
    }

    // A driver's request for fast checking, as FfWake.ReadRequest reads it.
    public sealed class WakeRequest
    {
        public string Driver = "";
        public long Ticks;
    }

    // The manager's acknowledgement of a request, as FfWake.ReadAck reads it.
    public sealed class WakeAck
    {
        public long RequestTicks;
        public long SeenTicks;
        public long FastUntilTicks;
    }
}
