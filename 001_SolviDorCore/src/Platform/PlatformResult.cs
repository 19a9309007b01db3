namespace SolviDor.Core.Platform
{
    /// <summary>
    /// The result of a cloud filesystem call, reported with the HRESULT Windows returned rather than a
    /// platform exception, so the daemon can branch on exact conditions and the log names what really
    /// happened.
    /// </summary>
    public sealed class PlatformResult
    {
        public PlatformStatus Status { get; }

        /// <summary>The raw HRESULT the platform returned; zero on success.</summary>
        public int HResult { get; }

        public bool IsOk => Status == PlatformStatus.Ok;

        public PlatformResult(PlatformStatus status, int hresult)
        {
            Status = status;
            HResult = hresult;
        }

        /// <summary>
        /// Each call returns a fresh instance.
        /// </summary>
        public static PlatformResult Success { get { return new PlatformResult(PlatformStatus.Ok, 0); } }
        public static PlatformResult Unavailable(int hresult) { return new PlatformResult(PlatformStatus.Unavailable, hresult); }
        public static PlatformResult Refused(int hresult) { return new PlatformResult(PlatformStatus.Refused, hresult); }
        public static PlatformResult Failed(int hresult) { return new PlatformResult(PlatformStatus.Failed, hresult); }
    }
}
