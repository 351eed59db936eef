using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;

namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>A short, plain description of an exception for the install screens.</summary>
public static class UserErrorText
{
    public static string Describe(Exception? ex, bool en)
    {
        switch (ex)
        {
            case null: return en ? "unknown error" : "lỗi không rõ";
            case OperationCanceledException: return en ? "stopped or timed out" : "đã dừng hoặc quá thời gian chờ";
            case UnauthorizedAccessException: return en ? "access denied" : "không có quyền truy cập";
            case HttpRequestException or SocketException: return en ? "network error" : "lỗi mạng";
            case IOException io when (io.HResult & 0xFFFF) is 112 or 39: return en ? "the disk is full" : "ổ đĩa đã đầy";
            case IOException: return en ? "file read/write error" : "lỗi đọc/ghi tệp";
        }
        if (ex is AggregateException { InnerException: { } inner }) return Describe(inner, en);
        return en ? "unexpected error (" + ex.GetType().Name + ")" : "lỗi không mong đợi (" + ex.GetType().Name + ")";
    }
}
