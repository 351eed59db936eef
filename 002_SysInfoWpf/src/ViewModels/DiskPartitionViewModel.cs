using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.ViewModels
{
    /// <summary>
    /// Holds the real layout, the pending queue and a simulated layout built from both. Every queue
    /// change ends in Simulate so SimDisks matches the queue.
    /// </summary>
    public sealed class DiskPartitionViewModel
    {
        public List<DiskLayout> Disks { get; set; } = new();           // bố cục THẬT đang đọc
        public List<DiskLayout> SimDisks { get; private set; } = new(); // bố cục MÔ PHỎNG sau hàng đợi
        public PartInfo? Selected { get; set; }
        public ObservableCollection<PartitionOperation> PendingOperations { get; } = new();
        public string LoadError { get; private set; } = "";
        readonly Stack<List<PartitionOperation>> _undo = new(), _redo = new();
        public string LastTidy { get; private set; } = "";   // mô tả thao tác hàng đợi vừa được tự dời lại

        public void Refresh()
        {
            // A read failure leaves Disks empty with the message in LoadError instead of throwing.
            try { Disks = DiskPartitionManagerService.ReadLayout(); LoadError = ""; }
            catch (Exception ex)
            {
                Disks = new(); LoadError = ex.Message;
                Diag.Log("Partition", "Warn", "Đọc bố cục ổ lỗi: " + Diag.Reason(ex), ex);
            }
            // Queue and history are dropped on every refresh because their offsets and sizes came
            // from the earlier read.
            PendingOperations.Clear(); _undo.Clear(); _redo.Clear();
            Simulate();
        }

        /// <summary>Dựng lại bản xem trước sau khi sửa hàng đợi (KHÔNG đụng ổ đĩa).</summary>
        public void Simulate()
        {
            SimDisks = OperationPlanner.Simulate(Disks, PendingOperations);
            Selected = null;
        }

        public List<string> Validate() => OperationPlanner.Validate(Disks, PendingOperations);

        // ---- Undo / Redo: giữ bản sao hàng đợi mỗi lần sửa, Ctrl+Z / Ctrl+Y ----
        List<PartitionOperation> Copy() => PendingOperations.Select(o => o.Clone()).ToList();
        /// <summary>
        /// Any new edit discards the redo branch.
        /// </summary>
        void Snapshot() { _undo.Push(Copy()); _redo.Clear(); }
        void Restore(List<PartitionOperation> l)
        {
            PendingOperations.Clear();
            foreach (var o in l) PendingOperations.Add(o);
            Simulate();
        }
        public bool CanRedo => _redo.Count > 0;
        public void Redo()
        {
            if (_redo.Count == 0) return;
            // The current queue goes onto undo first so Undo can come back here.
            _undo.Push(Copy());
            Restore(_redo.Pop());
        }

        /// <summary>Bố cục MÔ PHỎNG của đĩa <paramref name="n"/>.</summary>
        public DiskLayout? SimDisk(int n) => SimDisks.FirstOrDefault(d => d.Number == n);

        /// <summary>Số phân vùng mà hàng đợi SẼ tạo (SimNo là cơ chế nội bộ - page nói bằng số).</summary>
        public static int CreatedNumber(int opIndex) => OperationPlanner.CreatedNumber(opIndex);

        /// <summary>Chỉ mục hàng đợi tạo p, -1 nếu không phải phân vùng mô phỏng (xem OperationPlanner).</summary>
        public static int OpIndexOf(PartInfo? p) => OperationPlanner.OpIndexOf(p);

        public void Replace(int index, PartitionOperation op)
        {
            // An out-of-range index changes nothing and records no undo step.
            if (index < 0 || index >= PendingOperations.Count) return;
            Snapshot();   // undo lại
            var old = PendingOperations[index];
            op.DiskUniqueId = old.DiskUniqueId;
            op.SourceOffset = old.SourceOffset;
            // OldSize is carried over only when the old step had one and the new one targets an
            // existing partition.
            if (old.OldSize > 0 && op.PartitionNumber > 0) op.OldSize = old.OldSize;
            OperationPlanner.AlignNew(op);   // phần mới: canh lề 1 MB
            PendingOperations[index] = op;
            Tidy();
        }

        public void Add(PartitionOperation op)
        {
            // Tự lấy MÃ ĐĨA của đĩa chứa phân vùng + KÍCH THƯỚC hiện tại (chính xác) - tránh lỗi lệch/sai đĩa khi cộng dồn
            var dd = Disks.FirstOrDefault(x => x.Number == op.DiskNumber);
            if (dd != null) op.DiskUniqueId = dd.UniqueId ?? "";
            var cur = dd?.Parts.FirstOrDefault(x => x.PartitionNumber == op.PartitionNumber && x.Kind != PartKind.Unallocated);
            // Add always takes SourceOffset from the real layout. AddPlan keeps an offset the plan
            // already set.
            if (cur != null && op.PartitionNumber > 0) { op.SourceOffset = cur.Offset; if (op.OldSize <= 0) op.OldSize = cur.Size; }
            OperationPlanner.AlignNew(op);   // phần mới: canh lề 1 MB
            // The snapshot is taken before the queue changes, so undo returns the queue without
            // op.
            Snapshot();   // undo lại (trước khi thêm)
            PendingOperations.Add(op);
            Tidy();
        }

        /// <summary>Sau mỗi lần sửa: sửa thứ tự rồi tối ưu hàng đợi; chỉ áp dụng khi có thay đổi
        /// và KHÔNG làm tăng số bước.</summary>
        void Tidy()
        {
            LastTidy = "";
            try {
                var tidyLog = new List<string>();
                var baseOps = PendingOperations.ToList();
                // Sửa thứ tự trước, rồi tối ưu trên kết quả đó.
                var mergedBase = OperationPlanner.RepairOrder(Disks, baseOps, tidyLog);
                var opt = OperationPlanner.OptimizeSmart(Disks, mergedBase, tidyLog);
                // The reordered queue replaces the entered one only if the planner logged a change
                // and it has no more steps. On an exception the queue stays as entered.
                if (tidyLog.Count > 0 && opt.Count <= baseOps.Count)
                {
                    // Áp dụng hàng đợi mới và ghi lại mô tả cho page.
                    PendingOperations.Clear();
                    foreach (var o in opt) PendingOperations.Add(o);
                    LastTidy = string.Join(" · ", tidyLog);
                }
            }
            catch (Exception ex) { Diag.Log("Partition", "Warn", "Tự tối ưu hàng đợi lỗi (giữ nguyên hàng đợi): " + Diag.Reason(ex), ex); }
            Simulate();
        }

        /// <summary>Thay thế thao tác tại chỗ rồi thêm kế hoạch, chỉ giữ MỘT mốc undo - một lần Ctrl+Z
        /// hoàn tác cả phần thay thế lẫn kế hoạch.</summary>
        public void ReplaceAndAddPlan(int index, PartitionOperation op, IEnumerable<PartitionOperation> ops)
        {
            // Replace and AddPlan each push a snapshot. Trimming back to before + 1 keeps the
            // first one, so a single undo reverts both.
            var before = _undo.Count;
            Replace(index, op);
            AddPlan(ops);
            while (_undo.Count > before + 1) _undo.Pop();
        }

        /// <summary>Thêm CẢ KẾ HOẠCH thuật toán vào hàng đợi, undo được trọn gói.</summary>
        public void AddPlan(IEnumerable<PartitionOperation> ops)
        {
            // One snapshot for the whole plan, so one undo removes it all.
            Snapshot();
            foreach (var op in ops)
            {
                {
                    var dd = Disks.FirstOrDefault(x => x.Number == op.DiskNumber);
                    if (dd != null) op.DiskUniqueId = dd.UniqueId ?? "";
                    var cur = dd?.Parts.FirstOrDefault(x => x.PartitionNumber == op.PartitionNumber && x.Kind != PartKind.Unallocated);
                    if (cur != null && op.PartitionNumber > 0) { if (op.SourceOffset <= 0) op.SourceOffset = cur.Offset; if (op.OldSize <= 0) op.OldSize = cur.Size; }
                }
                OperationPlanner.AlignNew(op);   // từng phần mới: canh lề 1 MB
                PendingOperations.Add(op);
            }
            Tidy();
        }

        /// <summary>Xóa một thao tác cùng mọi thao tác SAU nó trên cùng ổ đĩa; trả về số thao tác đã xóa.</summary>
        public int RemoveAt(int index)
        {
            if (index < 0 || index >= PendingOperations.Count) return 0;
            Snapshot();   // undo lại (page tính số thao tác trước khi gọi)
            var anchor = PendingOperations[index];
            var simNo = anchor.DiskNumber;
            int removed = 0;
            // Walks backwards so removals don't shift indexes still to visit. Earlier steps and
            // other disks are kept, and no reordering follows.
            for (int i = PendingOperations.Count - 1; i >= index; i--)
            {
                if (i == index || PendingOperations[i].DiskNumber == simNo)
                { PendingOperations.RemoveAt(i); removed++; }
            }
            Simulate();
            return removed;
        }
        public void UndoLast()
        {
            if (_undo.Count > 0)
            {
                _redo.Push(Copy());
                Restore(_undo.Pop());
                return;
            }
            // With no history this drops the last step without adding a redo entry.
            if (PendingOperations.Count > 0) PendingOperations.RemoveAt(PendingOperations.Count - 1);
            Simulate();
        }
        public void Discard()
        {
            // Xóa hàng đợi nhưng vẫn Ctrl+Z được.
            if (PendingOperations.Count > 0) Snapshot();
            // A snapshot is taken only when something is cleared, so clearing an empty queue adds
            // no undo step.
            PendingOperations.Clear();
            Simulate();
        }

        // Kiểm tra nhanh theo phân vùng (không ghi gì) - trả về lý do nếu không sửa được, chuỗi rỗng nếu được
        public string CanEdit(PartInfo? p)
        {
            if (p is null) return "Hãy bấm chọn 1 phân vùng trên bản đồ.";
            if (p.IsProtected && p.Kind != PartKind.Recovery)
                return "Phân vùng EFI / MSR / hệ thống chỉ cho phép XÓA (có cảnh báo) - các thao tác khác bị khóa để máy luôn khởi động được.";
            var dd = Disks.FirstOrDefault(x => x.Number == p.DiskNumber);
            // Checked before the unallocated return, so free space on an unsupported disk is
            // refused. The read-only or offline check applies only to allocated partitions.
            if (dd != null && dd.Unsupported.Length > 0) return dd.Unsupported;
            if (p.Kind == PartKind.Unallocated) return ""; // vùng trống → được, đi nối một phần hoặc tạo mới
            var d = Disks.FirstOrDefault(x => x.Number == p.DiskNumber);
            if (d != null && (d.IsReadOnly || d.IsOffline)) return "Ổ đang chỉ đọc / offline.";
            if (d != null && d.Unsupported.Length > 0) return d.Unsupported;
            return "";
        }

        /// <summary>
        /// Both the simulated and the real layouts are passed.
        /// </summary>
        public List<char> FreeLetters() => DiskPartitionManagerService.FreeLetters(SimDisks.Concat(Disks));
    }
}
