using System.Collections.Generic;

namespace SysInfoWpf.Services.Uninstall;

/// <summary>How many leftovers of each sort a deep clean removed, for the status lines.</summary>
internal readonly record struct DeepTally(int Folders, int Files, int Registry, int Services, int Tasks, int Firewall)
{
    public int Total => Folders + Files + Registry + Services + Tasks + Firewall;

    /// <summary>Counts the kinds of the removed items.</summary>
    public static DeepTally Of(IEnumerable<DeepKind> kinds)
    {
        int fo = 0, fi = 0, re = 0, se = 0, ta = 0, fw = 0;
        foreach (var k in kinds ?? System.Linq.Enumerable.Empty<DeepKind>())
            switch (k)
            {
                case DeepKind.Folder: fo++; break;
                case DeepKind.File or DeepKind.Shortcut: fi++; break;
                case DeepKind.Registry or DeepKind.RegValue or DeepKind.Startup: re++; break;
                case DeepKind.Service or DeepKind.Driver: se++; break;
                case DeepKind.Task: ta++; break;
                case DeepKind.Firewall: fw++; break;
            }
        return new DeepTally(fo, fi, re, se, ta, fw);
    }

    public DeepTally Add(DeepTally o) => new(Folders + o.Folders, Files + o.Files, Registry + o.Registry,
        Services + o.Services, Tasks + o.Tasks, Firewall + o.Firewall);

    /// <summary>"2 thư mục · 1 khoá registry" / "2 folders · 1 registry entry"; only the non-zero counts.</summary>
    public (string vi, string en) Text()
    {
        var vi = new List<string>(); var en = new List<string>();
        void Part(int n, string v, string one, string many)
        {
            if (n <= 0) return;
            vi.Add($"{n} {v}"); en.Add($"{n} {(n == 1 ? one : many)}");
        }
        Part(Folders, "thư mục", "folder", "folders");
        Part(Files, "tệp / lối tắt", "file / shortcut", "files / shortcuts");
        Part(Registry, "mục registry", "registry entry", "registry entries");
        Part(Services, "dịch vụ / driver", "service / driver", "services / drivers");
        Part(Tasks, "tác vụ", "task", "tasks");
        Part(Firewall, "quy tắc tường lửa", "firewall rule", "firewall rules");
        return vi.Count == 0 ? ("không có mục nào", "nothing") : (string.Join(" · ", vi), string.Join(" · ", en));
    }
}
