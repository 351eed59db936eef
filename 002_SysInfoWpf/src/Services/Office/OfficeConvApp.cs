namespace SysInfoWpf.Services.Office;

/// <summary>Office application that converts a document (None: not an Office document).</summary>
public enum OfficeConvApp { None, Word, Excel, PowerPoint }
