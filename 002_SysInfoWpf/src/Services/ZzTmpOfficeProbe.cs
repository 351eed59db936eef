namespace SysInfoWpf.Services.Office { internal static class OfficeResources {} }
