namespace SysInfoWpf.Services
{
    /// <summary>Một mục kiểm tra NPU. Critical đánh dấu mục kiểm tra quan trọng.</summary>
    public sealed class NpuCheck
    {
        public string Title = "";
        public NpuCheckState State;
        public string Detail = "";
        public bool Critical;
        public double Ms;
        public Remediation? Remediation;
        public NpuCheck() { }
        /// <summary>
        /// A null detail is stored as "", so Detail is never null after this constructor.
        /// </summary>
        public NpuCheck(string title, NpuCheckState st, string detail, bool critical = false)
        { Title = title; State = st; Detail = detail ?? ""; Critical = critical; }

    }
}
