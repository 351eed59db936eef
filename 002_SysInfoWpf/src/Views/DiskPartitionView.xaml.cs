/*
 * Builds the alert banners at the top of the disk partition view, then a collapsed disclaimer
 * expander, by appending controls to Root in a fixed order. Each banner is derived from persisted
 * state that the partition services expose: unreadable move journals, a staged pagefile
 * relocation, hidden-volume markers, unfinished filesystem edits, boot-scheduled and stalled
 * partition moves, an interrupted disk conversion and an interrupted partitioning run. Per-disk
 * banners follow, taken from _hardBlock and from _vm.Disks. Button handlers call into the
 * services, running long work through Task.Run, and afterwards call Build() or Start(force: true).
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views;

public partial class DiskPartitionView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
{
		/// <summary>
		/// Nothing here clears Root, so every call appends after whatever children Root already
		/// holds. The on-screen order of the banners follows the order of the blocks below.
		/// </summary>
		private void BuildBanners()
		{
			// Only Scan() entries whose err is non-null are shown, one banner per entry. The
			// banner carries the error text and the file path so the user can send them on, and it
			// tells the user not to delete the file.
			foreach (var hit in Services.Partition.PartitionMover.Scan().Where(x => x.err != null))
			{
				var file = hit.path;
				var why = hit.err;

				TextBlock txt;
				var stack = new StackPanel();
				stack.Children.Add(new TextBlock
				{
					Text = "⛔ Nhật ký dời phân vùng bị HỎNG - không xác định được trạng thái lần dời trước. " +
						   "Mọi thao tác ghi đĩa đang bị KHÓA để bảo vệ dữ liệu.",
					Foreground = System.Windows.Media.Brushes.White,
					FontWeight = System.Windows.FontWeights.Bold,
					TextWrapping = System.Windows.TextWrapping.Wrap
				});
				stack.Children.Add(txt = new TextBlock
				{
					Text = why + "\nTệp: " + file + "\nKHÔNG xóa tệp này. Gửi thư mục " +
						   Services.Partition.PartitionMover.Dir + " (nút \"Xuất nhật ký\") cho kỹ thuật viên; " +
						   "chỉ khi đã kiểm tra ổ dữ liệu ổn mới đổi tên / xóa tệp để mở khóa.",
					Foreground = System.Windows.Media.Brushes.White,
					FontSize = 11.5,
					TextWrapping = System.Windows.TextWrapping.Wrap,
					Margin = new System.Windows.Thickness(0, 4, 0, 6)
				});
				var open = new Button
				{
					Content = "Mở thư mục nhật ký",
					Padding = new System.Windows.Thickness(12, 4, 12, 4),
					HorizontalAlignment = System.Windows.HorizontalAlignment.Left
				};
				// A failure to open the log folder is passed to Diag.Silent inside the handler, so
				// the exception does not leave the click event.
				open.Click += (_, _) =>
				{
					try { Services.ShellLaunch.OpenFolder(Services.Partition.PartitionMover.Dir); }
					catch (Exception ex) { Services.Diag.Silent("DiskPartitionView.Catch", ex); }
				};
				stack.Children.Add(open);
				Root.Children.Add(new Border
				{
					Background = new System.Windows.Media.SolidColorBrush(
						System.Windows.Media.Color.FromRgb(127, 29, 29)),
					CornerRadius = new System.Windows.CornerRadius(10),
					Padding = new System.Windows.Thickness(14, 10, 14, 10),
					Margin = new System.Windows.Thickness(0, 0, 0, 10),
					Child = stack
				});
			}
			// Pending is checked first, and Load may still return null. The banner appears only
			// when a state loads and MovedAway(pfs) is false. For example, From "D" with two
			// queued items yields text naming drive D: and 2 operations.
			if (Services.Partition.PagefileReboot.Pending)
			{
				var pfs = Services.Partition.PagefileReboot.Load();
				if (pfs != null && !Services.Partition.PagefileReboot.MovedAway(pfs))
				{
					var stack = new StackPanel();
					stack.Children.Add(new TextBlock
					{
						Text = "↻ Đã tạm chuyển pagefile khỏi ổ " + pfs.From +
							   ": - cần KHỞI ĐỘNG LẠI để chạy tiếp " + pfs.Queue.Count +
							   " thao tác (thu nhỏ ổ Windows).",
						Foreground = System.Windows.Media.Brushes.White,
						FontWeight = System.Windows.FontWeights.Bold,
						TextWrapping = System.Windows.TextWrapping.Wrap
					});
					var btns = new WrapPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
					var reb = new Button
					{
						Content = "Khởi động lại ngay",
						Padding = new System.Windows.Thickness(12, 4, 12, 4),
						Margin = new System.Windows.Thickness(0, 0, 8, 0)
					};
					reb.Click += (_, _) =>
					{
						// The reboot is requested only after the user confirms through Ask;
						// declining does nothing.
						if (Ask("Khởi động lại máy ngay? (Lưu công việc đang mở trước.)"))
							Services.Partition.NativeBootService.Reboot();
					};
					var cancel = new Button
					{
						Content = "Hủy (trả pagefile như cũ)",
						Padding = new System.Windows.Thickness(12, 4, 12, 4)
					};
					cancel.Click += (_, _) =>
					{
						// Restore(null) runs synchronously on the UI thread and the message is
						// shown before Build() is called, so Build sees the state after the
						// restore.
						Services.Partition.PagefileReboot.Restore(null);
						Info("Đã hủy - cài đặt pagefile như cũ.");
						Build();
					};
					btns.Children.Add(reb);
					btns.Children.Add(cancel);
					stack.Children.Add(btns);
					Root.Children.Add(new Border
					{
						Background = new System.Windows.Media.SolidColorBrush(
							System.Windows.Media.Color.FromRgb(30, 64, 175)),
						CornerRadius = new System.Windows.CornerRadius(10),
						Padding = new System.Windows.Thickness(14, 10, 14, 10),
						Margin = new System.Windows.Thickness(0, 0, 0, 10),
						Child = stack
					});
				}
			}
			// Chỉ báo volume bị ẩn còn sót - liệt kê mọi dấu đang có
			if (Services.Partition.FsEditLog.OrphanHideMarkers().Count > 0)
			{
				// thử khôi phục các volume bị ẩn trước khi dựng banner
				Services.Partition.PartitionMover.RecoverOrphanHides(
					l => Services.Partition.PartitionLog.Line(l));
			}
			// OrphanHideMarkers() is read again after RecoverOrphanHides has run, so markers that
			// the recovery removed get no banner and each remaining marker gets exactly one.
			// NeedsTechnician(m) picks the wording saying the drive will not be re-shown
			// automatically. Kind "fat32" picks the FAT32 resize wording, and any other Kind picks
			// the NTFS left-shrink wording.
			foreach (var m in Services.Partition.FsEditLog.OrphanHideMarkers())
			{
				var stack = new StackPanel();
				stack.Children.Add(new TextBlock
				{
					Text = "⛔ Phân vùng " + m.PartitionNumber.ToString() + " (ổ " +
						   m.DiskNumber.ToString() + ") đang được ẨN do lần " +
						   (m.Kind == "fat32" ? "đổi kích thước FAT32"
						   : "thu nhỏ NTFS từ trái") + " trước bị gián đoạn" +
						   (Services.Partition.PartitionMover.NeedsTechnician(m)
							? " ĐÚNG lúc chốt nhật ký - hệ thống tệp có thể đã sửa dở " +
							  "nên EVVOVO KHÔNG tự hiện lại ổ."
							: " và chưa hiện lại được (xem nhật ký).") + " Mọi thao tác ghi đĩa " +
						   "đang bị khóa. KHÔNG xóa tệp trong " + Services.Partition.FsEditLog.Dir +
						   "; bấm \"Xuất nhật ký\" và gửi cho kỹ thuật viên.",
					Foreground = System.Windows.Media.Brushes.White,
					FontWeight = System.Windows.FontWeights.Bold,
					TextWrapping = System.Windows.TextWrapping.Wrap
				});
				Root.Children.Add(new Border
				{
					Background = new System.Windows.Media.SolidColorBrush(
						System.Windows.Media.Color.FromRgb(127, 29, 29)),
					CornerRadius = new System.Windows.CornerRadius(10),
					Padding = new System.Windows.Thickness(14, 10, 14, 10),
					Margin = new System.Windows.Thickness(0, 0, 0, 10),
					Child = stack
				});
			}
			// Each path from Pending() is opened once. When Open returns null, the banner reports
			// a corrupt journal and offers no button. A non-null journal shows its disk and
			// partition numbers and gets a resume button.
			foreach (var fadot in Services.Partition.FsEditLog.Pending())
			{
				var stack = new StackPanel();
				var fjdot = Services.Partition.FsEditLog.Open(fadot);
				stack.Children.Add(new TextBlock
				{
					Text = fjdot == null
						? "⛔ Nhật ký sửa hệ thống tệp HỎNG: " + fadot + " - KHÔNG xóa tệp; gửi thư mục nhật ký " +
						  "cho kỹ thuật viên. Mọi thao tác ghi đĩa đang bị khóa."
						: "⚠ Thao tác " + (fjdot.Kind == "fat32" ? "đổi kích thước FAT32" : "thu nhỏ NTFS từ trái") +
						  " (ổ " + fjdot.DiskNumber.ToString() + ", phân vùng " +
						  fjdot.PartitionNumber.ToString() + ") chưa hoàn tất. Dữ liệu đã được chuyển an toàn; " +
						  "bấm Chạy tiếp để ghi nốt metadata theo nhật ký.",
					Foreground = System.Windows.Media.Brushes.White,
					FontWeight = System.Windows.FontWeights.Bold,
					TextWrapping = System.Windows.TextWrapping.Wrap
				});
				if (fjdot != null)
				{
					var fjdotr = new Button
					{
						Content = "Chạy tiếp ngay",
						Padding = new System.Windows.Thickness(12, 4, 12, 4),
						HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
						Margin = new System.Windows.Thickness(0, 6, 0, 0)
					};
					// fpp holds this iteration's journal path for the click handler below.
					var fpp = fadot;
					fjdotr.Click += async (_, _) =>
					{
						// Disabled before the await so a second click cannot start another resume
						// of the same journal while the first one runs. The button is never
						// re-enabled here; Start(force: true) runs after both success and
						// failure.
						fjdotr.IsEnabled = false;
						// sb collects the log lines that ResumeFsEdit emits on the worker thread.
						// It is read only after the await completes, in both the success and the
						// failure message, so partial output is still shown when the resume
						// throws.
						var sb = new StringBuilder();
						try
						{
							await System.Threading.Tasks.Task.Run(() =>
								Services.Partition.PartitionMover.ResumeFsEdit(fpp, l => sb.AppendLine(l)));
							Info("Đã hoàn tất:\n" + sb);
						}
						catch (Exception ex)
						{
							Info(L("Chạy tiếp lỗi: ", "Resume failed: ") +
								Services.Diag.UserReason(ex) + "\n" + sb);
						}
						Start(force: true);
					};
					stack.Children.Add(fjdotr);
				}
				Root.Children.Add(new Border
				{
					Background = new System.Windows.Media.SolidColorBrush(
						System.Windows.Media.Color.FromRgb(185, 28, 28)),
					CornerRadius = new System.Windows.CornerRadius(10),
					Padding = new System.Windows.Thickness(14, 10, 14, 10),
					Margin = new System.Windows.Thickness(0, 0, 0, 10),
					Child = stack
				});
			}
			// Các bước dời phân vùng đã lên lịch chạy lúc khởi động lại
			var movejs = Services.Partition.PartitionMover.Pending()
				.Select(p => { try { return Services.Partition.MoveJournal.Load(p); } catch { return null; } })
				.Where(x => x != null && Services.Partition.PartitionMover.IsWaitingForBoot(x!))
				.ToList();
			// Journals that fail to load become null and are dropped along with those that
			// IsWaitingForBoot rejects, so one banner covers every boot-scheduled move. For
			// example, four pending journals with one unreadable, one stalled and two waiting give
			// a count of 2.
			if (movejs.Count > 0)
			{
				var st = new StackPanel();
				st.Children.Add(new TextBlock
				{
					Text = "↻ Đã lên lịch " + movejs.Count + " bước dời phân vùng chạy LÚC KHỞI ĐỘNG LẠI " +
						   "(như MiniTool). Khởi động lại máy để thực hiện; trước đó không áp dụng thao tác mới được.",
					Foreground = System.Windows.Media.Brushes.White,
					FontWeight = System.Windows.FontWeights.Bold,
					TextWrapping = System.Windows.TextWrapping.Wrap
				});
				var brow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 6, 0, 0) };
				var breb = new Button { Content = "Khởi động lại ngay", Padding = new System.Windows.Thickness(12, 4, 12, 4), Margin = new System.Windows.Thickness(0, 0, 8, 0) };
				// As in the pagefile banner, the reboot happens only after the Ask confirmation.
				breb.Click += (_, _) => { if (Ask("Khởi động lại máy ngay? (Lưu công việc đang mở trước.)")) Services.Partition.NativeBootService.Reboot(); };
				var bcan = new Button { Content = "Hủy lịch", Padding = new System.Windows.Thickness(12, 4, 12, 4) };
				bcan.Click += (_, _) => {
					if (!Ask("Hủy các bước đã lên lịch chạy lúc khởi động? (Chưa có gì bị thay đổi ở các bước này.)")) return;
					// A Cancel failure is reported through Info, and Start(force: true) still runs
					// afterwards. A declined Ask returns before either step.
					try { Services.Partition.NativeBootService.Cancel(); } catch (Exception ex) { Info(L("Hủy lịch lỗi: ", "Could not cancel the schedule: ") + Services.Diag.UserReason(ex)); }
					Start(force: true); };
				brow.Children.Add(breb); brow.Children.Add(bcan);
				st.Children.Add(brow);
				Root.Children.Add(new Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(29, 78, 216)),
					CornerRadius = new System.Windows.CornerRadius(10), Padding = new System.Windows.Thickness(14, 10, 14, 10), Margin = new System.Windows.Thickness(0, 0, 0, 10), Child = st });
			}
			// This is a second pass over Pending(). Journals that fail to load are skipped without
			// a banner here, and boot-waiting journals are skipped because the summary banner
			// above already counts them. Each remaining journal gets its own banner showing
			// progress as ChunksDone/ChunkCount, for example 40/128 chunks.
			foreach (var mp in Services.Partition.PartitionMover.Pending())
			{
				MoveJournal j;
				try { j = MoveJournal.Load(mp); } catch { continue; }
				var stack = new StackPanel();
				// Bước đã lên lịch chạy lúc khởi động: không phải kẹt - banner chính ở trên
				if (Services.Partition.PartitionMover.IsWaitingForBoot(j))
					continue;
				stack.Children.Add(new TextBlock
				{
					Text = "⚠ Có thao tác DỜI phân vùng chưa hoàn tất (ổ " + j.DiskNumber.ToString() +
						   ", phân vùng " + j.PartitionNumber.ToString() + ", đã chép " +
						   j.ChunksDone.ToString() + "/" + j.ChunkCount.ToString() +
						   " khối). Phải chạy tiếp để phân vùng dùng được bình thường.",
					Foreground = System.Windows.Media.Brushes.White,
					FontWeight = System.Windows.FontWeights.Bold,
					TextWrapping = System.Windows.TextWrapping.Wrap
				});
				var go = new Button
				{
					Content = "Chạy tiếp ngay",
					Padding = new System.Windows.Thickness(12, 4, 12, 4),
					HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
					Margin = new System.Windows.Thickness(0, 6, 0, 0)
				};
				// pp keeps this iteration's journal path for the resume and rollback handlers.
				var pp = mp;
				// The move runs through Resume_Click, which first resolves the disk and volume of the journal.
				go.Click += (_, _) => Resume_Click(go, j, pp);
				stack.Children.Add(go);
				if (!j.TableUpdated)
				{
					// Bảng phân vùng chưa đổi - dữ liệu còn nguyên chỗ cũ nên cho hoàn tác.
					var back = new Button
					{
						Content = "Hoàn tác (trả dữ liệu về chỗ cũ)",
						Padding = new System.Windows.Thickness(12, 4, 12, 4),
						HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
						Margin = new System.Windows.Thickness(0, 6, 0, 0)
					};
					// Rollback_Click receives the undo button, the resume button, the journal and
					// its path, so both buttons of this banner are available to it.
					back.Click += (_, _) => Rollback_Click(back, go, j, pp);
					stack.Children.Add(back);
				}
				Root.Children.Add(new Border
				{
					Background = new System.Windows.Media.SolidColorBrush(
						System.Windows.Media.Color.FromRgb(185, 28, 28)),
					CornerRadius = new System.Windows.CornerRadius(10),
					Padding = new System.Windows.Thickness(14, 10, 14, 10),
					Margin = new System.Windows.Thickness(0, 0, 0, 10),
					Child = stack
				});
			}
			// Chuyển ổ giữa chừng: bảng phân vùng có thể đang TRỐNG - cho bấm Ghi lại ngay
			var cj = DiskPartitionExecutor.ConvertJournal.Pending();
			// Pending() returns null when no conversion journal exists, and then this banner is
			// skipped. Otherwise, cj.Disk, cj.To and cj.When are put into the text as they are, in
			// both languages chosen through L.
			if (cj != null)
			{
				var stack = new StackPanel();
				stack.Children.Add(new TextBlock
				{
					Text = L("⛔ Lần chuyển ổ " + cj.Disk.ToString() + " sang " + cj.To +
						" bị gián đoạn (" + cj.When + "). Bảng phân vùng có thể đang trống - dữ liệu vẫn nằm nguyên chỗ, KHÔNG định dạng / tạo phân vùng trên ổ này.",
						"⛔ Converting disk " + cj.Disk.ToString() + " to " + cj.To +
						" was interrupted (" + cj.When + "). The partition table may be empty - the data is still in place; do NOT format / create partitions on this disk."),
					FontWeight = System.Windows.FontWeights.Bold,
					Foreground = System.Windows.Media.Brushes.White,
					TextWrapping = System.Windows.TextWrapping.Wrap
				});
				var fix = new Button
				{
					Content = L("Ghi lại bảng phân vùng", "Rewrite Partition Table"), Padding = new Thickness(12, 4, 12, 4),
					HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0)
				};
				fix.Click += async (_, _) =>
				{
					// The button is disabled before the await so a second click cannot start
					// another rewrite while the first runs. It is not re-enabled in this handler.
					fix.IsEnabled = false;
					var sb = new StringBuilder();
					try
					{
						// The value returned by Resume comes first in the completion message,
						// followed by the collected log lines. On failure, the lines gathered so
						// far follow the reason from Diag.UserReason.
						var done = await System.Threading.Tasks.Task.Run(() =>
							DiskPartitionExecutor.ConvertJournal.Resume(l => sb.AppendLine(l)));
						Info(L("✅ Đã hoàn tất: ", "✅ Completed: ") + done + "\n" + sb);
					}
					catch (Exception ex) { Info(
						L("Chưa ghi lại được: ", "Could not rewrite: ") +
						Services.Diag.UserReason(ex) + "\n" + sb); }
					Start(force: true);
				};
				stack.Children.Add(fix);
				Root.Children.Add(new Border
				{
					Background = new System.Windows.Media.SolidColorBrush(
						System.Windows.Media.Color.FromRgb(185, 28, 28)),
					CornerRadius = new System.Windows.CornerRadius(10),
					Padding = new System.Windows.Thickness(14, 10, 14, 10),
					Margin = new System.Windows.Thickness(0, 0, 0, 10),
					Child = stack
				});
			}
			// Interrupted() returns the recorded steps of an interrupted run. An empty list skips
			// this banner entirely.
			var interrupted = DiskPartitionJournal.Interrupted();
			if (interrupted.Count > 0)
			{
				var stack = new StackPanel();
				stack.Children.Add(new TextBlock
				{
					Text = "⚠ Lần chia ổ trước bị gián đoạn (mất điện / tắt máy giữa chừng). Các bước đã ghi nhận:",
					FontWeight = System.Windows.FontWeights.Bold,
					Foreground = System.Windows.Media.Brushes.White,
					TextWrapping = System.Windows.TextWrapping.Wrap
				});
				// Only the last eight recorded steps are listed. With 11 steps, Skip(3) shows
				// steps 4 to 11; with 5 steps, Math.Max clamps the skip to 0 and all five are
				// shown.
				foreach (var step in interrupted.Skip(Math.Max(0, interrupted.Count - 8)))
					stack.Children.Add(new TextBlock
					{
						Text = "  " + step,
						Foreground = System.Windows.Media.Brushes.White,
						FontSize = 11.5,
						TextWrapping = System.Windows.TextWrapping.Wrap
					});
				stack.Children.Add(new TextBlock
				{
					Text = "Hãy kiểm tra bảng dưới đây. Thu nhỏ / mở rộng không xóa dữ liệu; nếu phân vùng nhỏ hơn mong muốn, dùng \"Đổi kích thước\" để mở rộng lại. Bản sao lưu bảng phân vùng: " +
						   DiskPartitionBackup.Dir,
					Foreground = System.Windows.Media.Brushes.White,
					FontSize = 11.5,
					TextWrapping = System.Windows.TextWrapping.Wrap,
					Margin = new System.Windows.Thickness(0, 4, 0, 6)
				});
				var ack = new Button
				{
					Content = "Đã hiểu",
					Padding = new System.Windows.Thickness(12, 4, 12, 4),
					HorizontalAlignment = System.Windows.HorizontalAlignment.Left
				};
				ack.Click += (_, _) =>
				{
					// Acknowledge() is called before Build(), so the acknowledgement is recorded
					// before Build() runs.
					DiskPartitionJournal.Acknowledge();
					Build();
				};
				stack.Children.Add(ack);
				Root.Children.Add(new Border
				{
					Background = new System.Windows.Media.SolidColorBrush(
						System.Windows.Media.Color.FromRgb(180, 83, 9)),
					CornerRadius = new System.Windows.CornerRadius(10),
					Padding = new System.Windows.Thickness(14, 10, 14, 10),
					Margin = new System.Windows.Thickness(0, 0, 0, 10),
					Child = stack
				});
			}
			// Each _hardBlock entry gets a banner with no buttons. The key is shown as the drive
			// name and the value is appended on a second line.
			foreach (var kv in _hardBlock)
			{
				Root.Children.Add(new Border
				{
					Background = new System.Windows.Media.SolidColorBrush(
						System.Windows.Media.Color.FromRgb(185, 28, 28)),
					CornerRadius = new System.Windows.CornerRadius(10),
					Padding = new System.Windows.Thickness(14, 10, 14, 10),
					Margin = new System.Windows.Thickness(0, 0, 0, 10),
					Child = new TextBlock
					{
						Text = "⛔ Ổ " + kv.Key + ": Ổ đĩa có dấu hiệu tổn thương vật lý / nguy cơ hỏng hóc cao. " +
						       "Tính năng phân vùng bị khóa cứng để tránh chết ổ giữa chừng. " +
						       "Hãy sao lưu dữ liệu ngay lập tức!" + "\n" + kv.Value,
						Foreground = System.Windows.Media.Brushes.White,
						FontWeight = System.Windows.FontWeights.SemiBold,
						TextWrapping = System.Windows.TextWrapping.Wrap
					}
				});
			}
			// Disks whose Unsupported text is non-empty get an informational banner quoting that
			// text with the disk number and model.
			foreach (var d in _vm.Disks.Where(x => x.Unsupported.Length > 0))
			{
				Root.Children.Add(new Border
				{
					Background = new System.Windows.Media.SolidColorBrush(
						System.Windows.Media.Color.FromRgb(71, 85, 105)),
					CornerRadius = new System.Windows.CornerRadius(10),
					Padding = new System.Windows.Thickness(14, 8, 14, 8),
					Margin = new System.Windows.Thickness(0, 0, 0, 8),
					Child = new TextBlock
					{
						Text = "ⓘ Ổ " + d.Number + " (" + d.Model + ") không hỗ trợ chia: " + d.Unsupported,
						Foreground = System.Windows.Media.Brushes.White,
						TextWrapping = System.Windows.TextWrapping.Wrap
					}
				});
			}
			// This call comes after every banner above has been added to Root and before the
			// expander is appended.
			CalmAlertBanners();

			// Điều khoản + nguyên tắc an toàn, mặc định đóng (thu gọn)
			var legal = new Expander
			{
				Header = "ⓘ  Điều khoản miễn trừ trách nhiệm & nguyên tắc an toàn (bấm để xem)",
				Margin = new System.Windows.Thickness(0, 0, 0, 10)
			};
			// SetResourceReference links Foreground to the TextBrush resource dynamically, so the
			// header follows later changes to that resource instead of copying its current value.
			legal.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextBrush");
			var legalBody = new StackPanel { Margin = new System.Windows.Thickness(18, 4, 0, 4) };
			legalBody.Children.Add(Muted(
				"ĐIỀU KHOẢN MIỄN TRỪ TRÁCH NHIỆM: Phân hệ chia ổ được cung cấp MIỄN PHÍ, theo nguyên trạng " +
				"(As-Is). Người dùng BẮT BUỘC tự sao lưu dữ liệu quan trọng ra thiết bị lưu trữ ngoài " +
				"trước khi thực hiện. Trong phạm vi tối đa pháp luật cho phép, tác giả và phần mềm KHÔNG chịu " +
				"trách nhiệm cho MỌI mất mát/hư hỏng dữ liệu, gián đoạn hay hỏng hóc — dù do lỗi phần mềm, " +
				"mất điện/sập nguồn/tuột sạc, lỗi phần cứng tiềm ẩn, hay thao tác của người dùng. Nếu không " +
				"đồng ý, vui lòng không sử dụng chức năng này."));
			legalBody.Children.Add(Muted(
				"An toàn: thay đổi chỉ vào HÀNG ĐỢI cho tới khi bấm Áp dụng · trước khi ghi: kiểm tra lại " +
				"sức khỏe / nhiệt độ ổ, BitLocker, nguồn điện, lỗi hệ thống tệp, đối chiếu ổ / phân vùng " +
				"không đổi · sao lưu bảng phân vùng · xác nhận 2 lớp · thực thi bằng bộ máy lưu trữ của " +
				"Windows (không tự ngắt giữa chừng) · lỗi thì tự hoàn tác (trừ Xóa / Định dạng). EFI / MSR / " +
				"Recovery chỉ được XÓA sau khi bạn xác nhận cảnh báo; các thao tác khác trên chúng bị khóa."));
			// A disk load error is shown only inside the collapsed expander, and only when
			// LoadError is non-empty.
			if (_vm.LoadError.Length > 0)
				legalBody.Children.Add(Muted("Lỗi đọc ổ: " + _vm.LoadError));
			legal.Content = legalBody;
			// The expander is always appended last, after every banner, so it sits below them in
			// Root.
			Root.Children.Add(legal);
		}
}
