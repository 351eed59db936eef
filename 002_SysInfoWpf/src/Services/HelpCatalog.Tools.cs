/*
 * Lists the help topics of the tools group as one E call per topic inside BuildToolsEntries,
 * thirty-six calls in all, each with a distinct key beginning with "tools.". Every call passes
 * thirteen arguments in the same order: key, emoji icon, Vietnamese title, English title, one
 * short tag, Vietnamese body, English body, Vietnamese analogy, English analogy, the shared
 * ToolsSrcVi and ToolsSrcEn values, then a Vietnamese tip and an English tip. Nothing is computed
 * here, so every Vietnamese string and the English string beside it must be edited together. Icons
 * repeat across topics, so only the key tells two topics apart.
 */
namespace SysInfoWpf.Services
{
    /// <summary>
    /// Catalog of help topics, each with Vietnamese and English text.
    /// </summary>
    public static partial class HelpCatalog
    {
        // ---------------- Group TOOLS:  diagnostic tools accordion ---------------
        static void BuildToolsEntries()
        {
            // The tag is a single string rather than a language pair, so it is shared by both
            // languages. Some tags here are Vietnamese ("Web · 11 bài") and others are English.
            // Both bodies give the same counts: 11 tests and a 7-test quick mode. Each body quotes
            // its own caption for the blue button, so a caption change touches two strings. Inside
            // these regular literals, \n splits the description from the usage paragraph, and \"
            // embeds the quote marks.
            E("tools.web", "🌐",
                "Test máy tính trên Web (khuyên dùng)", "Web laptop test (recommended)", "Web · 11 bài",
                "Mở trang Test máy tính của EVVOVO trên trình duyệt mặc định. Trang chạy 11 bài kiểm tra bằng JavaScript (thông tin máy, màn hình, bàn phím, chuột, loa, micro, webcam, pin, mạng, CPU, GPU) rồi tổng hợp thành bảng tổng kết; có thêm chế độ Nhanh 7 bài. Phần Thông tin máy chi tiết cần chạy công cụ nhỏ tùy chọn của trang; micro/webcam cần cấp quyền; bài Pin chỉ chạy trên Chrome/Edge.\nCách dùng: bấm nút xanh \"Mở Test máy tính (Web)\" → làm lần lượt các bước trên trang → xem bảng tổng kết ở cuối.",
                "Opens the EVVOVO laptop test page in your default browser. The page runs 11 JavaScript tests (system info, display, keyboard, mouse, speakers, microphone, webcam, battery, network, CPU, GPU) and then builds a summary; there is also a 7-test Quick mode. Detailed system info needs the page's optional small Windows tool; mic/webcam need permission; the Battery test works in Chrome/Edge only.\nHow to use: click the blue \"Open web test\" button → follow the steps on the page one by one → read the summary at the end.",
                "Như phiếu khám sức khỏe tổng quát: trong app chỉ là vài xét nghiệm nhanh, còn trên web là đủ gói khám kèm bảng tổng kết.",
                "Like a full health check-up: the app only has a few quick tests, the web page is the complete package with a summary sheet.",
                ToolsSrcVi, ToolsSrcEn,
                "Bài test đầy đủ nhất: 11 bài + tổng kết. Nên chạy bản Web trước, dùng các bài trong app để soi nhanh hoặc làm lại từng phần.",
                "The most complete test: 11 tests plus a summary. Run the Web version first and use the in-app tests for quick re-checks.");

            // The figures "6 items" and "0 / 6" appear in both bodies. If the number of tracked
            // items changes, both the item count and the counter text must change in both
            // languages. The tip limits the reset to results shown in this session. The body says
            // no PC setting is changed. Both claims belong together when this topic is reworded.
            E("tools.reset", "↺",
                "Đặt lại trạng thái kiểm tra", "Reset test status", "Reset",
                "Xóa các dấu ✓ / cảnh báo của 6 hạng mục và đưa bộ đếm tiến độ về 0 / 6. Không thay đổi bất kỳ cài đặt nào của máy.\nCách dùng: bấm khi muốn bắt đầu một máy mới hoặc kiểm tra lại từ đầu.",
                "Clears the ✓ / warning marks of the 6 items and sets the progress counter back to 0 / 6. It changes no setting on the PC.\nHow to use: click it when starting on a new machine or when you want to test again from scratch.",
                "Như xóa bảng điểm để chấm lại từ đầu.",
                "Like wiping the scoreboard to score again from zero.",
                ToolsSrcVi, ToolsSrcEn,
                "Chỉ xóa kết quả hiển thị trong phiên này.",
                "Only clears the results shown in this session.");

            // Seven colours are listed, and the keys 1–7 switch between them. The count of colours
            // must therefore match the key range: an eighth colour would need the text to say 1–8
            // in both languages. The usage paragraph pairs each background with a defect. Black is
            // for backlight bleed. White and Grey are for dead pixels. Both bodies keep that
            // pairing in the same order.
            E("tools.screen", "🖥",
                "Test màn hình toàn màn hình", "Full-screen display test", "Dead pixel · Backlight",
                "Phủ kín màn hình bằng một màu thuần (Đen, Trắng, Đỏ, Xanh lá, Xanh dương, Vàng, Xám) và không vẽ chữ hay khung nào, để lộ điểm chết, điểm kẹt sáng, sọc, ố màu và hở sáng viền.\nCách dùng: bấm một ô màu tròn để mở thẳng màu đó, hoặc bấm \"Bắt đầu test toàn màn hình\" → bấm phím 1–7 hoặc chuột trái / phải để đổi màu → Esc để thoát. Soi nền Đen để tìm hở sáng, nền Trắng và Xám để tìm điểm chết.",
                "Fills the whole screen with one solid colour (Black, White, Red, Green, Blue, Yellow, Grey) and draws no text or frame, exposing dead pixels, stuck pixels, streaks, tints and edge backlight bleed.\nHow to use: click a round colour dot to open that colour, or click \"Start full-screen test\" → press keys 1–7 or left / right mouse button to change colour → Esc to exit. Check Black for backlight bleed, White and Grey for dead pixels.",
                "Như đưa tờ giấy trắng / đen sát mắt để tìm vết bẩn: màn hình càng trơn một màu thì lỗi càng lộ rõ.",
                "Like holding a plain white or black sheet close to your eyes to find stains: the plainer the colour, the clearer a defect shows.",
                ToolsSrcVi, ToolsSrcEn,
                "Bấm ô màu để soi từng màu; Esc để thoát.",
                "Click a colour to inspect it; Esc exits.");

            // The title, the English tag text and both bodies all use the 104-key figure and the
            // three clusters: main, navigation and numpad. The body says main Enter and numpad
            // Enter are told apart, which is why they count as two keys. It also warns that keys
            // missing from a laptop simply stay unlit, so a laptop never reaches the full count.
            // The kbwin entry near the end describes the same test in more detail.
            E("tools.keyboard", "⌨",
                "Test bàn phím (Full 104 phím)", "Keyboard test (full 104 keys)", "Full · NKRO",
                "Hiện sơ đồ bàn phím đầy đủ 3 cụm (chính, điều hướng, phím số). Mỗi phím bấm được ghi nhận sẽ đổi sang xanh lá; phân biệt Enter chính với Enter phím số. Ô đếm cho biết số phím nhận được và số phím bấm giữ đồng thời tối đa (NKRO / rollover).\nCách dùng: bấm \"Mở kiểm tra bàn phím\" → bấm lần lượt từng phím từ F1–F12 xuống hàng Space → phím nào còn trắng ở danh sách \"chưa nhận\" là phím có thể liệt. Bàn phím laptop không có cụm phím số thì các phím đó sẽ không sáng.",
                "Shows the full keyboard map in 3 clusters (main, navigation, numpad). Every key press that is registered turns green; the main Enter is told apart from the numpad Enter. The counters show how many keys were received and the maximum number held down at once (NKRO / rollover).\nHow to use: click \"Open keyboard test\" → press every key from F1–F12 down to the Space row → any key still listed as \"not received\" may be dead. A laptop without a numpad will simply not light those keys.",
                "Như điểm danh cả lớp: ai được gọi tên (bấm phím) mà không trả lời thì phím đó có vấn đề.",
                "Like a class roll call: any key that is called (pressed) but does not answer may be faulty.",
                ToolsSrcVi, ToolsSrcEn,
                "Một chế độ duy nhất: bấm đủ phím trên máy, phím chưa nhận sẽ được liệt kê.",
                "One single mode: press every key; the keys not yet received are listed.");

            // The three tasks are drag, right-click and scroll. They match the three parts of the
            // tag, and the tip's "3 tasks". The chatter rule is stated as two clicks less than 80
            // ms apart. For example, clicks at 0 ms and 50 ms count as chatter, while clicks at 0
            // ms and 120 ms do not. The figure 80 appears in both bodies.
            E("tools.mouse", "🖱",
                "Test chuột & Touchpad", "Mouse & touchpad test", "Drag · Right-click · Scroll",
                "Gồm 3 bài thử: kéo khối xanh vào ô đích (kiểm tra nút trái và độ mượt con trỏ), bấm chuột phải vào ô vàng, cuộn 2 chiều. Đồng thời tự phát hiện công tắc \"dội nút\" (hai lần nhấn cách nhau dưới 80 ms).\nCách dùng: bấm \"Mở kiểm tra Chuột & Touchpad\" → hoàn thành lần lượt 3 bài → nếu hiện cảnh báo dội nút thì công tắc chuột hoặc phím touchpad có thể đã mòn.",
                "Three tasks: drag the blue block to the target (tests the left button and pointer smoothness), right-click the yellow box, scroll both ways. It also detects switch \"chatter\" (two clicks less than 80 ms apart).\nHow to use: click \"Open mouse & touchpad test\" → complete the 3 tasks → a chatter warning suggests a worn mouse switch or touchpad button.",
                "Như thử một cây bút: viết, gạch, tô — nếu nét bị đứt quãng hoặc ra hai nét khi chỉ chạm một lần thì bút có vấn đề.",
                "Like trying a pen: write, underline, colour — if lines break up or double when you tap once, the pen has a problem.",
                ToolsSrcVi, ToolsSrcEn,
                "3 bài thử + tự phát hiện nháy đúp do công tắc mòn.",
                "3 tasks + automatic detection of double-clicks from a worn switch.");

            // The order Left, Right, Both in the usage paragraph follows the tag "L / R / L+R".
            // The 70% volume ceiling is given in both languages. The Vietnamese button names (Loa
            // trái / Loa phải / Cả hai) and the English ones (Left / Right / Both) are separate
            // captions, so each must be updated where it stands.
            E("tools.speaker", "🔊",
                "Test loa Stereo", "Stereo speaker test", "L / R / L+R",
                "Phát đoạn âm thanh mẫu riêng cho loa trái, loa phải rồi cả hai loa để kiểm tra đúng kênh, cân bằng âm lượng và tiếng có rè không.\nCách dùng: đặt âm lượng dưới 70% → bấm Loa trái / Loa phải / Cả hai → nghe tiếng có ra đúng bên, hai bên có to đều và có rè không → bấm Dừng để tắt.",
                "Plays a sample sound on the left speaker, the right speaker, then both, to check the channels, the volume balance and any crackling.\nHow to use: keep the volume below 70% → click Left / Right / Both → listen for the correct side, an even level and no crackle → click Stop to end.",
                "Như thử đàn từng dây một: dây nào kêu rè hoặc lệch tông là dây đó hỏng.",
                "Like trying a guitar string by string: a string that buzzes or sounds off is the faulty one.",
                ToolsSrcVi, ToolsSrcEn,
                "Phát thử từng bên loa rồi cả hai loa để nghe đúng bên và không rè.",
                "Play each side, then both, to hear the correct side and no crackle.");

            // Three figures appear in both bodies: recording in RAM only, a 28-bar meter, and
            // automatic confirmation above 8%. The tip repeats that the recording is lost when the
            // window closes. "Sound Settings" is quoted unchanged in the Vietnamese body, while
            // the record button has a caption in each language.
            E("tools.mic", "🎤",
                "Test Micro (VU meter & nghe lại)", "Microphone test (VU meter & playback)", "VU · Record",
                "Thu âm ngắn ngay trong bộ nhớ RAM (không lưu thành tệp), hiện thanh mức tín hiệu 28 vạch, tự xác nhận khi bắt được giọng nói rõ (trên 8%) và phát lại để nghe độ trong, độ ồn nền.\nCách dùng: bấm \"Ghi âm & nghe lại\" → nói vài câu gần micro → xem thanh tín hiệu nhảy → nghe lại bản thu. Nút \"Sound Settings\" mở cài đặt âm thanh của Windows để chọn đúng micro.",
                "Records a short clip in RAM only (no file is saved), shows a 28-bar signal meter, confirms automatically when clear speech is picked up (above 8%) and plays it back so you can judge clarity and background noise.\nHow to use: click \"Record & play back\" → speak a few sentences near the mic → watch the meter jump → listen to the playback. \"Sound Settings\" opens the Windows sound settings to pick the right microphone.",
                "Như nói vào máy ghi âm rồi bấm nghe lại ngay: nghe được rõ giọng mình thì micro tốt.",
                "Like speaking into a voice recorder and playing it straight back: if your voice is clear, the microphone is fine.",
                ToolsSrcVi, ToolsSrcEn,
                "Bản thu chỉ nằm trong RAM và mất khi đóng cửa sổ.",
                "The recording lives only in RAM and is gone when the window closes.");

            // The body describes two actions: opening the Windows Camera app and opening camera
            // privacy settings. The usage paragraph makes the privacy check the step to take when
            // the picture is black or shows an error. Quoted captions differ by language: "Quyền
            // Camera" versus "Camera privacy", and "Mở Windows Camera" versus "Open Windows
            // Camera".
            E("tools.camera", "📷",
                "Test Camera / Webcam", "Camera / webcam test", "Camera · Privacy",
                "Mở ứng dụng Camera của Windows để xem hình thật (độ nét, màu, sọc, đốm). Nút \"Quyền Camera\" mở cài đặt quyền riêng tư để bật / tắt quyền truy cập camera cho ứng dụng.\nCách dùng: bấm \"Mở Windows Camera\" → nhìn hình trực tiếp → nếu đen hoặc báo lỗi, bấm \"Quyền Camera\" kiểm tra xem camera có bị tắt không.",
                "Opens the Windows Camera app to see the real picture (sharpness, colour, streaks, speckles). \"Camera privacy\" opens the privacy settings to switch camera access on or off for apps.\nHow to use: click \"Open Windows Camera\" → look at the live picture → if it is black or shows an error, click \"Camera privacy\" to check whether the camera is blocked.",
                "Như soi gương: nhìn hình có rõ, đúng màu, không vết bẩn là được.",
                "Like looking in a mirror: the picture should be sharp, true in colour and free of marks.",
                ToolsSrcVi, ToolsSrcEn,
                "Dùng ứng dụng Camera có sẵn của Windows để xem hình.",
                "Uses the built-in Windows Camera app to view the picture.");

            // Block area is described as proportional to used space, and free space is not drawn.
            // As a worked case, a folder holding 40 GB on a drive with 100 GB used takes about 40%
            // of the map, however large the drive's free space is. The usage paragraph lists
            // double-click to zoom and right-click for Explorer or the Recycle Bin with
            // confirmation. The tip repeats the double-click action.
            E("tools.disk.map", "🗺",
                "Bản đồ dung lượng ổ đĩa", "Disk space map", "Treemap",
                "Quét ổ đĩa hoặc thư mục rồi vẽ mỗi thư mục / tệp thành một khối, diện tích khối tỷ lệ với dung lượng nó chiếm. Khối to nhất chính là thứ đang chiếm nhiều chỗ nhất. Chỉ tính phần ĐÃ DÙNG, không vẽ vùng trống.\nCách dùng: chọn thẻ ổ đĩa (hoặc \"Chọn thư mục\") → bấm Quét → nhìn khối lớn nhất → nhấp đúp để phóng to vào trong, bấm chuột phải để mở thư mục trong Explorer hoặc chuyển vào Thùng rác (có hỏi xác nhận). Quét chạy ở mức ưu tiên thấp nên không làm chậm máy.",
                "Scans a drive or folder and draws every folder / file as a block whose area matches the space it uses. The biggest block is what takes the most space. Only USED space is counted; free space is not drawn.\nHow to use: pick a drive card (or \"Choose folder\") → click Scan → look at the biggest blocks → double-click to zoom in, right-click to open the folder in Explorer or send it to the Recycle Bin (with confirmation). The scan runs at low priority so it does not slow the PC.",
                "Như xếp tất cả đồ trong nhà thành các hộp: hộp nào to nhất là món đang chiếm nhiều chỗ nhất.",
                "Like packing everything in your house into boxes: the biggest box is what takes the most room.",
                ToolsSrcVi, ToolsSrcEn,
                "Khối càng lớn càng chiếm nhiều dung lượng; nhấp đúp để xem bên trong.",
                "The bigger the block, the more space it uses; double-click to look inside.");

            // The usage bar thresholds are amber from 80% and red from 90%, with green below. For
            // example, 420 GB used of 500 GB is 84%, which is amber. 460 GB used of 500 GB is 92%,
            // which is red. Both languages carry these two limits, so changing a threshold means
            // editing both bodies.
            E("tools.disk.drive", "💾",
                "Thẻ chọn ổ đĩa", "Drive cards", "C: · D: · USB",
                "Mỗi thẻ là một ổ đĩa của máy, hiện dung lượng trống / tổng và thanh mức đã dùng (xanh ít, vàng từ 80%, đỏ từ 90%).\nCách dùng: bấm vào thẻ để quét ngay ổ đĩa đó.",
                "Each card is one drive of the PC, showing free / total space and a usage bar (green low, amber from 80%, red from 90%).\nHow to use: click a card to scan that drive straight away.",
                "Như các tủ lưu trữ trong nhà: bấm vào tủ nào là mở tủ đó ra xem.",
                "Like the cupboards in your house: click one to open and look inside.",
                ToolsSrcVi, ToolsSrcEn,
                "Bấm một thẻ để quét ngay ổ đó.",
                "Click a card to scan that drive immediately.");

            // Five controls are described: ◀ ▶ history, Up one level, Home, Choose folder, and
            // Stop, plus Open folder for the selected item. "Home" is defined as the folder first
            // scanned, not the drive root. The usage paragraph and the tip both stress that these
            // controls move around without a new scan.
            E("tools.disk.nav", "⇆",
                "Thanh điều hướng & đường dẫn", "Navigation & path bar", "Back · Up · Home",
                "Các nút ◀ ▶ đi lại giữa những nhánh đã xem, \"Lên 1 cấp\" về thư mục cha, \"Về gốc\" quay lại thư mục đã quét ban đầu. Ô đường dẫn hiện nhánh đang xem; \"Chọn thư mục\" để quét một thư mục bất kỳ; \"Dừng\" ngắt lần quét đang chạy; \"Mở thư mục\" mở mục đang chọn trong Explorer.\nCách dùng: sau khi phóng to vào một khối, dùng các nút này để quay ra mà không phải quét lại.",
                "The ◀ ▶ buttons move between branches you have viewed, \"Up one level\" goes to the parent folder, \"Home\" returns to the originally scanned folder. The path box shows the branch being viewed; \"Choose folder\" scans any folder; \"Stop\" interrupts a running scan; \"Open folder\" opens the selected item in Explorer.\nHow to use: after zooming into a block, use these buttons to go back without scanning again.",
                "Như nút Back / Lên / Trang chủ của trình duyệt khi lục tìm trong các thư mục.",
                "Like the Back / Up / Home buttons of a browser while digging through folders.",
                ToolsSrcVi, ToolsSrcEn,
                "Quay lại, lên cấp hoặc về gốc mà không cần quét lại.",
                "Go back, up or home without rescanning.");

            // The filter syntax is shown by example: "*.ext" for extensions, ">100MB" or ">1GB"
            // for size, and plain words for names. Several conditions are joined with semicolons.
            // The quick buttons listed are > 100 MB, > 1 GB, Video / Images and ISO / Archives /
            // EXE. The tip points to the "> 1 GB" button, so it depends on that button staying in
            // the list.
            E("tools.disk.filter", "🔍",
                "Bộ lọc bản đồ", "Map filter", "*.mp4 · >1GB",
                "Chỉ hiện các tệp khớp điều kiện: đuôi tệp (*.mp4; *.iso), kích thước (>100MB; >1GB) hoặc từ khóa trong tên. Có thể ghép nhiều điều kiện bằng dấu chấm phẩy. Các nút nhanh: > 100 MB, > 1 GB, Video / Ảnh, ISO / Nén / EXE.\nCách dùng: gõ điều kiện rồi bấm Lọc (hoặc Enter); bấm \"Xóa lọc\" để trở lại toàn bộ.",
                "Shows only files that match: extension (*.mp4; *.iso), size (>100MB; >1GB) or a keyword in the name. Combine several conditions with semicolons. Quick buttons: > 100 MB, > 1 GB, Video / Images, ISO / Archives / EXE.\nHow to use: type a condition and click Filter (or press Enter); click \"Clear filter\" to see everything again.",
                "Như lọc đồ trong tủ theo loại: chỉ lấy ra các món \"nặng\" hoặc chỉ các món \"phim ảnh\".",
                "Like sorting a wardrobe by type: pull out only the heavy items or only the videos and photos.",
                ToolsSrcVi, ToolsSrcEn,
                "Dùng nút nhanh \"> 1 GB\" để tìm ngay các tệp lớn nhất.",
                "Use the quick \"> 1 GB\" button to find the largest files at once.");

            // The tag gives the allowed range as 1–5 levels, and the tip names 3 as the default.
            // With depth 1 only the outermost folders are drawn. At the default of 3, two further
            // nested levels are drawn inside each block. The − and + buttons in the usage
            // paragraph move within that range.
            E("tools.disk.depth", "☰",
                "Độ sâu bản đồ", "Map depth", "1–5 cấp",
                "Số tầng thư mục lồng nhau được vẽ trong một khối. 1 cấp chỉ hiện thư mục ngoài cùng; tăng lên để thấy cả thư mục con ngay trên bản đồ.\nCách dùng: bấm − để đơn giản hơn, bấm + để chi tiết hơn.",
                "How many levels of nested folders are drawn inside a block. 1 level shows only the outermost folders; raise it to see subfolders right on the map.\nHow to use: click − for a simpler map, + for more detail.",
                "Như độ phóng to của bản đồ: càng cao càng thấy nhiều ngõ ngách.",
                "Like the zoom of a map: the higher it is, the more side streets you see.",
                ToolsSrcVi, ToolsSrcEn,
                "Mặc định 3 cấp là vừa đủ để thấy thư mục lớn.",
                "The default of 3 levels is enough to spot large folders.");

            // Rows are described as sorted largest first, with each row's share taken from the
            // whole branch being viewed. For example, a 25 GB folder in a 100 GB branch shows a
            // 25% bar. Double-click does different things by row type: it zooms into folders and
            // opens the location of files. The tip relies on the largest-first order.
            E("tools.disk.table", "📋",
                "Bảng thư mục / tệp lớn nhất", "Largest folders / files table", "Size · Share",
                "Liệt kê các mục trong nhánh đang xem, xếp từ lớn đến nhỏ: dung lượng, tỷ lệ so với cả nhánh (thanh + phần trăm), số tệp và đường dẫn. Kéo thanh chia giữa bản đồ và bảng để đổi chiều cao.\nCách dùng: nhìn các dòng đầu bảng để biết mục nào ngốn nhiều nhất; nhấp đúp vào thư mục để phóng to, nhấp đúp vào tệp để mở vị trí của nó.",
                "Lists the items of the branch being viewed from largest to smallest: size, share of the whole branch (bar + percent), file count and path. Drag the splitter between map and table to change the height.\nHow to use: look at the first rows to see what uses the most; double-click a folder to zoom in, double-click a file to open its location.",
                "Như bảng xếp hạng: đứng đầu bảng là món chiếm nhiều chỗ nhất.",
                "Like a leaderboard: the top row is what takes the most room.",
                ToolsSrcVi, ToolsSrcEn,
                "Dòng trên cùng là mục chiếm nhiều dung lượng nhất.",
                "The top row is the item using the most space.");

            // Windows\\Temp is written with a doubled backslash because this is a regular string
            // literal. %TEMP% is shown literally as an environment-variable name. The body sets
            // out a two-step rule: step 1 only lists files, and step 2 deletes exactly that list,
            // skipping open files and never following links. The button captions "1. Scan junk"
            // and "2. Delete reviewed files" carry the step numbers.
            E("tools.clean.temp", "🧹",
                "Dọn tệp tạm & bộ nhớ đệm", "Clean temp files & caches", "Temp · Cache",
                "Quét các nơi chứa tệp tạm an toàn: %TEMP%, Windows\\Temp, CrashDumps, báo cáo lỗi (WER) và bộ nhớ đệm đồ họa (D3DSCache). Bước 1 chỉ LIỆT KÊ, không xóa. Bước 2 chỉ xóa đúng danh sách đã quét, bỏ qua tệp đang được ứng dụng khác mở, không đụng dữ liệu cá nhân, không đi theo liên kết.\nCách dùng: chọn chế độ tuổi tệp → bấm \"1. Quét rác\" → xem kết quả theo nhóm → bấm \"2. Xóa tệp đã duyệt\" và xác nhận. Việc quét và xóa chạy ở mức ưu tiên nền nên máy vẫn dùng mượt.",
                "Scans the safe places that hold temporary files: %TEMP%, Windows\\Temp, CrashDumps, error reports (WER) and the graphics cache (D3DSCache). Step 1 only LISTS, it deletes nothing. Step 2 deletes exactly the scanned list, skipping files other apps have open, never touching personal data and never following links.\nHow to use: pick an age mode → click \"1. Scan junk\" → read the grouped results → click \"2. Delete reviewed files\" and confirm. Scanning and deleting run at background priority so the PC stays smooth.",
                "Như dọn rác trong nhà: trước hết gom lại xem có gì, rồi mới đem đi bỏ đúng những thứ đã xem.",
                "Like clearing household rubbish: first gather it and look, then throw out exactly what you looked at.",
                ToolsSrcVi, ToolsSrcEn,
                "Quét trước, xem kết quả, rồi mới xóa; không tự xóa gì.",
                "Scan first, review, then delete; nothing is deleted automatically.");

            // Three age modes are described. Safe takes files modified more than 1 hour ago, All
            // takes every unlocked temp file, and the cautious mode takes files older than 7 days.
            // For example, a file last modified 3 hours ago qualifies under Safe and All but not
            // under the 7-day mode. The tip names Safe as the default.
            E("tools.clean.mode", "⏳",
                "Chế độ lọc tuổi tệp", "File-age mode", "1 giờ · Tất cả · 7 ngày",
                "An toàn: chỉ lấy tệp sửa đổi cách đây hơn 1 giờ. Tất cả tệp tạm không bị khóa: lấy cả tệp mới hơn (ứng dụng đang chạy có thể tạo lại). Chỉ tệp cũ hơn 7 ngày: dọn thận trọng, tệp lâu không chạm tới.\nCách dùng: dùng \"An toàn\" cho lần thường xuyên; chọn \"Chỉ tệp cũ hơn 7 ngày\" nếu muốn giữ lại nhiều nhất.",
                "Safe: only files modified more than 1 hour ago. All unlocked temp files: also newer files (running apps may recreate them). Only files older than 7 days: a cautious clean of files untouched for a long time.\nHow to use: use \"Safe\" for regular cleaning; pick \"Only files older than 7 days\" to keep the most.",
                "Như chỉ vứt đồ đã để ngoài sân lâu ngày, không động đến đồ vừa mới đặt xuống.",
                "Like throwing away only what has sat in the yard for a while and not what was just put down.",
                ToolsSrcVi, ToolsSrcEn,
                "Mặc định \"An toàn\" là lựa chọn cẩn thận nhất cho dùng hằng ngày.",
                "The default \"Safe\" is the most careful choice for everyday use.");

            // The body limits deletion to the received-files folder, sends it to the Recycle Bin,
            // and requires a 2-step confirmation. It also states that message data is never
            // deleted. The tip repeats that limit. The folder name "Zalo Received Files" is quoted
            // identically in both languages. The Vietnamese body also describes how the folders
            // are located.
            E("tools.clean.zalo", "💬",
                "Quản lý dung lượng Zalo", "Zalo storage manager", "Zalo",
                "Quét sâu mọi ổ cứng (C:, D:, E:...), kết hợp tiến trình Zalo đang chạy và danh sách chương trình đã cài, để biết Zalo nằm ở đâu và thư mục con nào nặng nhất. Chỉ thư mục \"Zalo Received Files\" (tệp đã nhận) mới được chuyển vào Thùng rác, qua 2 bước xác nhận. Dữ liệu tin nhắn không bao giờ bị xóa.\nCách dùng: bấm \"Quét sâu Zalo (mọi ổ)\" → chọn một dòng → \"Mở vị trí\" để xem bằng Explorer, hoặc \"Đưa tệp đã nhận vào Thùng rác\" (nên đóng Zalo và sao lưu tệp cần giữ trước).",
                "Finds Zalo data folders on every drive and shows the size of each. Only the \"Zalo Received Files\" folder can be sent to the Recycle Bin, with a 2-step confirmation. Message data is never deleted.\nHow to use: click \"Scan Zalo folders\" → select a row → \"Open location\" to view it in Explorer, or \"Send received files to Recycle Bin\" (close Zalo and back up what you need first).",
                "Như xem tủ đồ Zalo chiếm bao nhiêu chỗ rồi chỉ dọn ngăn \"đồ được tặng\", không đụng ngăn \"thư từ\".",
                "Like checking how much room the Zalo cupboard takes and clearing only the \"gifts received\" shelf, not the \"letters\" shelf.",
                ToolsSrcVi, ToolsSrcEn,
                "Chỉ dọn tệp đã nhận, không động đến tin nhắn.",
                "Only received files are cleaned, never messages.");

            // Unlike the Recycle Bin moves in other topics, this action is described as permanent
            // across every drive, with confirmation. The tip states that it cannot be undone.
            // "Storage Sense" keeps its English name in the Vietnamese body and title.
            E("tools.clean.bin", "🗑",
                "Thùng rác & Storage Sense", "Recycle Bin & Storage Sense", "Recycle Bin",
                "\"Làm trống Thùng rác Windows\" xóa vĩnh viễn mọi mục trong Thùng rác trên mọi ổ (có hỏi xác nhận). \"Storage Sense\" mở cài đặt dọn dẹp tự động của Windows.\nCách dùng: kiểm tra Thùng rác trước, rồi bấm làm trống để lấy lại dung lượng ngay.",
                "\"Empty Windows Recycle Bin\" permanently deletes everything in the Recycle Bin on every drive (with confirmation). \"Storage Sense\" opens Windows' automatic clean-up settings.\nHow to use: check the Recycle Bin first, then empty it to regain space immediately.",
                "Như đổ thùng rác ngoài cổng sau khi đã nhìn lần cuối xem có nhầm món gì không.",
                "Like emptying the bin outside after one last look for anything thrown away by mistake.",
                ToolsSrcVi, ToolsSrcEn,
                "Xóa vĩnh viễn, không khôi phục được.",
                "Permanent deletion; it cannot be undone.");

            // Several figures appear in both bodies: 8 background tasks disabled and a Guard task
            // that re-applies the block every 30 minutes. Switching off is described as restoring
            // the backed-up configuration exactly. The switch is said to reflect state read from
            // the Registry, services and tasks, and the usage paragraph requires Administrator
            // rights. The tip repeats the rights requirement and the backup.
            E("tools.update.switch", "🛡",
                "Công tắc chặn Windows Update", "Block Windows Update switch", "Policy · Services · Guard",
                "Một công tắc duy nhất: bật = chặn cập nhật Windows bằng nhiều lớp (chính sách nhóm, MDM, khóa dịch vụ, tắt 8 tác vụ nền, tác vụ Guard 30 phút tự áp lại). Tắt = khôi phục đúng cấu hình EVVOVO đã sao lưu. Công tắc luôn phản ánh trạng thái thật đọc từ Registry, dịch vụ và tác vụ.\nCách dùng: chạy EVVOVO bằng quyền Administrator → gạt công tắc → đợi thanh trạng thái báo xong → xem các viên kiểm tra chéo bên dưới.",
                "One single switch: on = Windows updates are blocked in several layers (group policy, MDM, locked services, 8 background tasks disabled, a 30-minute Guard task that re-applies it). Off = the configuration EVVOVO backed up is restored exactly. The switch always shows the real state read from the Registry, services and tasks.\nHow to use: run EVVOVO as Administrator → flip the switch → wait for the status bar to finish → read the cross-check chips below.",
                "Như khóa cửa nhiều lớp: gạt bật là khóa tất cả, gạt tắt là mở lại đúng như trước.",
                "Like a multi-layer door lock: on locks everything, off opens it exactly as before.",
                ToolsSrcVi, ToolsSrcEn,
                "Cần quyền Administrator; mọi thay đổi đều có sao lưu để hoàn tác.",
                "Needs Administrator rights; every change is backed up so it can be undone.");

            // The option is described in two states. ON blocks Windows updates but keeps Microsoft
            // Store and Defender definitions working. OFF is a hard block that also stops Store
            // downloads. The body adds that changing the option while a block is active re-applies
            // the matching mode. The tip summarises only the ON state.
            E("tools.update.store", "🛒",
                "Vẫn cho Microsoft Store cập nhật", "Keep Microsoft Store updating", "Store · Defender",
                "Khi BẬT: chặn cập nhật Windows nhưng giữ cho Microsoft Store và định nghĩa Windows Defender hoạt động. Khi TẮT: chặn cứng toàn bộ, Store cũng không tải được. Đổi tùy chọn lúc đang chặn sẽ tự áp lại đúng chế độ.\nCách dùng: để BẬT nếu cần cài ứng dụng từ Store; TẮT nếu muốn chặn tuyệt đối.",
                "ON: Windows updates are blocked but the Microsoft Store and Windows Defender definitions keep working. OFF: a hard block of everything, the Store cannot download either. Changing the option while blocking re-applies the right mode automatically.\nHow to use: keep it ON if you need Store apps; turn it OFF for an absolute block.",
                "Như chặn xe tải vào khu phố nhưng vẫn cho xe giao hàng đi qua.",
                "Like banning lorries from a street while still letting delivery vans through.",
                ToolsSrcVi, ToolsSrcEn,
                "BẬT = chặn Windows Update nhưng Store vẫn tải được.",
                "ON = Windows Update blocked but the Store still downloads.");

            // Six layers are named: Policy, Orchestration, Background tasks, Store, Guard and
            // Backup. The count of six in both bodies must equal the number of names listed.
            // "Re-apply block" is described as appearing only when Windows has switched a layer
            // back on. The tip ties green to a correctly applied layer.
            E("tools.update.check", "✅",
                "Kiểm tra chéo trạng thái chặn", "Block status cross-check", "Registry · Service · Task",
                "Các viên màu đối chiếu 6 lớp: Chính sách, Điều phối, Tác vụ nền, Store, Guard, Sao lưu. \"Kiểm tra lại\" đọc lại thực tế; \"Áp dụng lại chặn\" xuất hiện khi có lớp bị Windows bật lại; \"Chi tiết kỹ thuật\" hiện bản ghi từng giá trị.\nCách dùng: sau khi bật công tắc, mở \"Chi tiết kỹ thuật\" nếu muốn biết chính xác lớp nào đã áp dụng.",
                "The coloured chips cross-check 6 layers: Policy, Orchestration, Background tasks, Store, Guard, Backup. \"Re-check\" reads the real state again; \"Re-apply block\" appears when Windows switched a layer back on; \"Technical details\" shows each value.\nHow to use: after flipping the switch, open \"Technical details\" if you want to know exactly which layers were applied.",
                "Như bảng kiểm tra cuối ca: từng cửa đã khóa chưa, từng đèn đã tắt chưa.",
                "Like an end-of-shift checklist: has each door been locked and each light switched off?",
                ToolsSrcVi, ToolsSrcEn,
                "Xanh nghĩa là lớp đó đã áp dụng đúng.",
                "Green means that layer is applied correctly.");

            // Four releases are listed, 23H2 to 26H2, in both bodies. The lock is said to be
            // written to both Group Policy and MDM PolicyManager so that it also applies on Home
            // editions. The tip limits the lock to major upgrades and leaves small patches
            // unblocked.
            E("tools.version.lock", "🔒",
                "Khóa phiên bản Windows", "Windows version lock", "Target Release",
                "Giữ Windows ở một bản phát hành cố định (23H2, 24H2, 25H2, 26H2) để không bị nâng cấp lên bản lớn hơn. Ghi đồng thời vào Group Policy và MDM PolicyManager để có hiệu lực cả trên bản Home.\nCách dùng: bấm \"Khóa đúng bản hiện tại\" để giữ nguyên bản đang dùng, hoặc chọn một bản cụ thể; gạt công tắc để bật / tắt khóa.",
                "Pins Windows to a fixed release (23H2, 24H2, 25H2, 26H2) so it is not upgraded to a newer major version. It writes to both Group Policy and MDM PolicyManager so it works on Home editions too.\nHow to use: click \"Lock current version\" to keep the one in use, or choose a specific release; flip the switch to turn the lock on or off.",
                "Như dán nhãn \"giữ nguyên đời xe này\" để garage không tự đổi sang đời mới.",
                "Like a note saying \"keep this model year\" so the garage does not swap it for a newer one.",
                ToolsSrcVi, ToolsSrcEn,
                "Chỉ khóa nâng cấp bản lớn, không chặn bản vá nhỏ.",
                "Locks only major upgrades, not small patches.");

            // The check runs reg.exe against the 64-bit Registry and MDM. "Force policy refresh"
            // runs gpupdate, and "Copy CMD" copies the command instead of running it. The tag
            // names the two commands, reg query and gpupdate, that the body describes.
            E("tools.version.verify", "🔎",
                "Kiểm tra thực tế bằng reg.exe", "Real check with reg.exe", "reg query · gpupdate",
                "Chạy chính công cụ reg.exe của Windows để đọc lại giá trị khóa ở Registry 64-bit và MDM, tránh tình trạng \"chặn ảo\" (giao diện báo khóa nhưng hệ thống không áp dụng). \"Ép nạp Policy\" chạy gpupdate; \"Chép lệnh CMD\" chép lệnh kiểm tra để tự chạy.\nCách dùng: bấm \"Kiểm tra thực tế ngay\" và đọc banner kết quả.",
                "Runs Windows' own reg.exe to re-read the lock values in the 64-bit Registry and MDM, avoiding a \"fake block\" (the UI says locked but the system did not apply it). \"Force policy refresh\" runs gpupdate; \"Copy CMD\" copies the check command to run yourself.\nHow to use: click \"Check now\" and read the result banner.",
                "Như gọi điện hỏi lại nhà máy xem lệnh đã thực sự được thi hành chưa, thay vì tin vào tờ giấy ghi nhận.",
                "Like phoning the factory to confirm the order was actually carried out instead of trusting the paperwork.",
                ToolsSrcVi, ToolsSrcEn,
                "Đối chiếu giá trị thật trong hệ thống.",
                "Compares against the real values in the system.");

            // Items come from Registry Run keys and the Startup folder. The body says they are
            // toggled through StartupApproved without deleting the original command, which keeps a
            // disabled item restorable. Impact has three levels, High, Medium and Low, and the tip
            // targets High.
            E("tools.startup", "⚡",
                "Ứng dụng khởi động cùng Windows", "Windows startup applications", "Startup · Impact",
                "Quét các mục khởi động từ Registry Run và thư mục Startup; bật hoặc tắt mà không xóa cấu hình gốc theo chuẩn StartupApproved của Task Manager. Đánh giá mức độ ảnh hưởng (Cao, Trung bình, Thấp) đến thời gian bật máy.\nCách dùng: gạt công tắc để tắt các ứng dụng nặng không cần thiết giúp máy khởi động nhanh hơn.",
                "Scans startup items from Registry Run and Startup folders; enables or disables them cleanly via the Task Manager StartupApproved standard without deleting original commands. Estimates impact (High, Medium, Low) on boot time.\nHow to use: toggle off unnecessary heavy apps to speed up system boot.",
                "Như chọn hành lý cần mang theo ngay khi bước ra khỏi nhà, để túi không bị nặng.",
                "Like choosing what to carry right when leaving home so your bag is not heavy.",
                ToolsSrcVi, ToolsSrcEn,
                "Tắt các ứng dụng ảnh hưởng Cao để máy mở nhanh hơn.",
                "Disable High-impact apps for faster Windows boot.");

            // The body covers both UWP packages and Win32 programs, and describes undo by
            // reinstalling. The usage paragraph has two captions, one for scanning and one for
            // uninstalling the selection. Each appears once per language.
            E("tools.bloatware", "🧹",
                "Gỡ ứng dụng rác & phần mềm cài sẵn", "Bloatware & preinstalled app removal", "Bloatware · Clean",
                "Quét và gỡ bỏ các ứng dụng rác, bản dùng thử diệt virus (McAfee, Norton), game quảng cáo và tiện ích phụ của nhà sản xuất (OEM) thường cài sẵn trên laptop mới mua. Hỗ trợ gỡ êm trong nền cho cả gói UWP và Win32, kèm tính năng hoàn tác tải lại nếu lỡ xóa nhầm.\nCách dùng: bấm \"Quét ứng dụng\", chọn các mục đề xuất an toàn rồi bấm \"Gỡ các mục đã chọn\".",
                "Scans and uninstalls bloatware, trial antivirus software (McAfee, Norton), sponsored games and OEM manufacturer extras commonly bundled on newly purchased PCs. Supports quiet background uninstallation for both UWP and Win32, plus undo/reinstall support.\nHow to use: click \"Scan apps\", select recommended safe items and click \"Uninstall selected\".",
                "Như dọn dẹp các món đồ thừa trong nhà mới nhận bàn giao.",
                "Like clearing out promotional clutter from a newly furnished apartment.",
                ToolsSrcVi, ToolsSrcEn,
                "Nên gỡ các bản diệt virus dùng thử để máy mượt hơn.",
                "Remove trial antivirus suites to keep Windows smooth.");

            // Duplicate detection is described in three stages: files match on size first, then on
            // an edge hash, then on SHA-256. The stale-file rule combines two limits, larger than
            // 100 MB and unchanged for more than 90 days. For example, a 150 MB file untouched for
            // 120 days is listed, while the same file changed 30 days ago is not. Deletion goes to
            // the Recycle Bin, as the tip says.
            E("tools.duplicate", "🔍",
                "Tìm tệp trùng lặp và tệp lớn lâu không dùng", "Duplicate & stale large files finder", "Duplicate · Stale",
                "Tìm tệp trùng lặp nội dung 100% bằng cơ chế băm 3 tầng siêu tốc (kích thước -> băm cạnh -> SHA-256) và tìm các tệp dung lượng lớn (>100MB) không sửa đổi hay mở trong thời gian dài (>90 ngày). Hỗ trợ đưa vào Thùng rác an toàn.\nCách dùng: chọn thư mục -> bấm \"Quét\" -> chọn tự động giữ bản mới nhất -> xóa bản sao thừa.",
                "Finds 100% identical duplicate files using three-stage hashing (size match -> edge hash -> SHA-256) and locates large files (>100MB) unused or unmodified for a long time (>90 days). Deletes safely to Recycle Bin.\nHow to use: pick a folder -> click \"Scan\" -> choose auto-keep newest -> delete redundant copies.",
                "Như gom những món đồ mua thừa hoặc đồ để quên trong kho lâu ngày.",
                "Like finding duplicate household items or forgotten bulky boxes in storage.",
                ToolsSrcVi, ToolsSrcEn,
                "Tệp được đưa vào Thùng rác, có thể khôi phục lại.",
                "Files are moved to Recycle Bin and can be restored.");

            // Two scopes are described: block every driver update through Windows Update, or block
            // single devices by Hardware ID from the Device Manager-style view. Blocking is said
            // not to disable hardware already in use. The usage paragraph lists right-click or
            // double-click on a device as the ways to block it.
            E("tools.driverblock", "🛡",
                "Ngăn chặn driver tự cập nhật", "Prevent driver auto-updates", "Driver · Hardware ID",
                "Ngăn chặn Windows Update tự ý tải hoặc cài đè driver mới gây lỗi card đồ họa, âm thanh hay touchpad. Cho phép chặn toàn bộ driver qua Windows Update hoặc mở trình giả lập Device Manager để chặn TỪNG driver cụ thể theo mã phần cứng (Hardware ID) mà không làm ngắt thiết bị đang dùng.\nCách dùng: gạt công tắc để chặn tất cả, hoặc mở Device Manager Chặn Driver rồi bấm phải / nhấp đúp vào thiết bị cần khóa.",
                "Prevents Windows Update from automatically downloading or overwriting drivers that might break graphics, sound, or touchpads. Allows blocking all driver updates or opening the Device Manager simulator to block SPECIFIC drivers by Hardware ID without disabling working hardware.\nHow to use: toggle the master switch to block all, or open the Device Manager simulator and right-click/double-click any device to block.",
                "Như khóa không cho thợ tự ý thay linh kiện xe máy khi chưa hỏi ý kiến bạn.",
                "Like forbidding mechanics from swapping parts on your bike without asking first.",
                ToolsSrcVi, ToolsSrcEn,
                "Nên chặn driver GPU hoặc âm thanh nếu Windows Update hay làm lỗi.",
                "Recommended for GPU or sound drivers if Windows Update causes issues.");

            // The rule-group name is quoted identically in both languages. Rules apply to all
            // three profiles: Domain, Private and Public. Only rules in that group are said to be
            // shown or changed. WhiteList mode is described as setting the default outbound action
            // to Block, so only apps with an Allow rule connect. Turning the mode off restores
            // backed-up settings.
            E("tools.firewall", "🧱",
                "Chặn ứng dụng truy cập mạng (Firewall)", "Block apps with Windows Firewall", "Outbound · Inbound · WhiteList",
                "Tạo quy tắc Windows Firewall (nhóm \"EVVOVO App Blocker\") để chặn hoặc cho phép từng tệp .exe kết nối mạng, theo chiều đi (Outbound) hoặc chiều đến (Inbound), cho cả 3 hồ sơ Domain/Private/Public. Chỉ hiển thị và sửa quy tắc do EVVOVO tạo. Chế độ danh sách trắng đặt mặc định chặn mọi kết nối chiều đi — chỉ ứng dụng có quy tắc \"Cho phép\" mới vào mạng; tắt chế độ sẽ khôi phục cài đặt gốc đã sao lưu.\nCách dùng: chọn tab chiều đi/chiều đến → bấm \"Thêm ứng dụng...\" (hoặc kéo thả .exe vào danh sách) → dùng các nút Bật/Tắt, Cho phép/Chặn, Xóa cho các dòng đã tích.",
                "Creates Windows Firewall rules (group \"EVVOVO App Blocker\") to block or allow individual .exe files from using the network, outbound or inbound, on all Domain/Private/Public profiles. Only rules created by EVVOVO are shown or changed. WhiteList mode sets the default outbound action to Block so only apps with an \"Allow\" rule can connect; turning it off restores the backed-up original settings.\nHow to use: pick the Outbound/Inbound tab → click \"Add application...\" (or drag .exe files onto the list) → use Enable/Disable, Allow/Block and Remove on the ticked rows.",
                "Như dặn bảo vệ tòa nhà: người có tên trong danh sách đen thì không cho ra cổng; bật danh sách trắng thì chỉ ai có thẻ mới được đi.",
                "Like telling the building guard who may not leave; with a whitelist, only people holding a pass may go out.",
                ToolsSrcVi, ToolsSrcEn,
                "Chặn phần mềm tự cập nhật / gửi dữ liệu mà không cần cài thêm gì.",
                "Stop apps from auto-updating or phoning home without extra software.");

            // A /24 range holds 256 addresses, minus the network and broadcast addresses, which
            // gives the 254 limit quoted. The ports are 9100 for RAW, 631 for IPP and 515 for LPD.
            // The port name pattern "IP_<ip>" means a printer at a.b.c.d gets a port named
            // IP_a.b.c.d. LPR is used only when 515 alone is open. If no suitable driver exists,
            // the text says a vendor driver is needed and no generic one is installed.
            E("tools.printer.netscan", "🖨",
                "Tự tìm & cài máy in trong mạng (mọi hãng)", "Find & install network printers (any brand)", "9100 · IPP · LPR · WSD · mDNS",
                "Quét các mạng LAN / Wi-Fi đang kết nối (bỏ card ảo, VPN; mạng lớn chỉ quét dải /24 chứa máy này, tối đa 254 địa chỉ) tìm thiết bị mở cổng in 9100 (RAW/JetDirect), 631 (IPP), 515 (LPD), kèm máy in tự quảng bá qua WSD và mDNS. Hãng + model đọc qua SNMP (community public, chỉ đọc) và IPP; thiết bị không phải máy in bị loại; máy in đã có hàng đợi cùng IP được đánh dấu \"Đã cài\". Khi cài: tạo cổng Standard TCP/IP \"IP_<ip>\" (RAW 9100, hoặc LPR khi chỉ có 515) với driver đã có khớp model hoặc driver sẵn trong Windows; máy in hỗ trợ IPP mà không có driver thì dùng Microsoft IPP Class Driver. Không có driver phù hợp → báo \"cần driver của hãng\" kèm nút tìm driver, không cài driver chung chung.\nCách dùng: bấm \"Quét mạng\" → xem bảng (có thể bấm Dừng) → tích các máy in cần cài → \"Cài mục đã chọn\" hoặc \"Cài tất cả\" → xác nhận. Tùy chọn: bấm 1 dòng + tích \"Đặt làm mặc định\", \"In trang test sau khi cài\".",
                "Scans the connected LAN / Wi-Fi networks (virtual and VPN adapters are skipped; large networks only scan the /24 range containing this PC, up to 254 addresses) for devices with printing ports 9100 (RAW/JetDirect), 631 (IPP) or 515 (LPD), plus printers announcing themselves over WSD and mDNS. Brand and model are read through SNMP (community public, read-only) and IPP; non-printers are dropped; printers that already have a queue with the same IP are marked \"Installed\". Installing creates a Standard TCP/IP port \"IP_<ip>\" (RAW 9100, or LPR when only 515 is open) with an installed driver that matches the model or a driver already present in Windows; IPP-capable printers without a driver use the Microsoft IPP Class Driver. Without a suitable driver it reports \"vendor driver needed\" with a driver search button and never installs a generic driver.\nHow to use: click \"Scan network\" → review the table (Stop is available) → tick the printers to add → \"Install selected\" or \"Install all\" → confirm. Optional: click one row + tick \"Set as default\", \"Print a test page after installing\".",
                "Như đi một vòng quanh văn phòng xem có những máy in nào, ghi lại hãng và đời máy, rồi cắm sẵn cho máy tính từng cái bạn chọn.",
                "Like walking around the office to list every printer with its brand and model, then hooking up the ones you pick to this PC.",
                ToolsSrcVi, ToolsSrcEn,
                "Tìm mọi máy in trong mạng và cài các máy bạn chọn; máy đã cài được bỏ qua.",
                "Finds every printer on the network and installs the ones you choose; already-installed ones are skipped.");

            // The alert levels are 25% for the warning and 20% for hibernation. The body says four
            // one-click presets sit at the top of the page. The four entries that follow describe
            // them one at a time: Optimized, Max Saver, Balanced and Performance. The tip quotes
            // the comprehensive-optimization preset caption in each language.
            E("tools.saver", "🔋",
                "Tiết kiệm pin & Bảo vệ pin thông minh", "Smart battery saver & protection", "Turbo · Energy Saver · Low-Bat",
                "Các chế độ nguồn 1 chạm ngay trên trang (không cần mở popup): tắt Turbo Boost khi dùng pin để máy mát hơn và pin lâu hơn, tự bật Windows Energy Saver và đặt mốc báo pin yếu sớm (25% báo / 20% ngủ đông an toàn).\nCách dùng: chọn 1 trong 4 chế độ 1 chạm ở đầu trang hoặc gạt chỉnh chi tiết từng mục bên dưới.",
                "1-click power presets right on the page: turns off CPU Turbo Boost on battery so the laptop runs cooler and lasts longer, enables Windows Energy Saver, and sets early low-battery alerts (25% warn / 20% safe hibernate).\nHow to use: click one of the 1-click presets at the top or fine-tune each section below.",
                "Như điều chỉnh ga xe máy vừa đủ khi đi trong phố để máy êm, mát và tiết kiệm xăng.",
                "Like cruising smoothly in the city to keep the engine cool and save fuel.",
                ToolsSrcVi, ToolsSrcEn,
                "Chọn \"Tối ưu toàn diện 1-Click\" để áp dụng ngay cấu hình mát và bền pin nhất.",
                "Choose \"1-Click Comprehensive Optimization\" for the coolest and longest-lasting battery setup.");

            // Each saver preset tag ends with three percentages, and the last one matches the
            // hibernation level stated in the body. Here "25/24/20%" pairs with "At 20%". This
            // body has no usage paragraph. Its \n breaks separate the lines for battery, plugged
            // in, the hibernation level and who the mode suits.
            E("tools.saver.rec", "⚡",
                "Chế độ Tối ưu (khuyên dùng) làm gì?", "What does Optimized mode do?", "Turbo · Energy Saver · 25/24/20%",
                "Mát và bền pin khi rút sạc, cắm sạc vẫn chạy mạnh.\nKhi dùng pin: máy chạy êm, tự tiết kiệm pin, màn hình dịu hơn một chút.\nKhi cắm sạc: chạy hết tốc độ.\nPin còn 20%: máy tự lưu công việc rồi tạm nghỉ.\nHợp với: đa số người dùng.",
                "Cool and battery-friendly unplugged, full power when plugged in.\nOn battery: runs quietly, saves battery, slightly dimmer screen.\nPlugged in: full speed.\nAt 20%: saves your work and hibernates.\nBest for: most people.",
                "Như xe tay ga tự về số tiết kiệm khi đi phố, lên dốc (cắm sạc) mới vặn hết ga.",
                "Like a scooter that cruises in eco mode and only goes full throttle when needed.",
                ToolsSrcVi, ToolsSrcEn,
                "Chọn chế độ này nếu bạn không chắc nên chọn gì.",
                "Pick this if unsure.");

            // The tag "30/28/25%" ends in 25, which matches "At 25%" in the body. The body calls
            // this level earlier than the other modes: Optimized and Balanced hibernate at 20%,
            // and Performance at 15%. Turbo stays off even when plugged in, unlike the other three
            // presets.
            E("tools.saver.eco", "🔋",
                "Chế độ Siêu tiết kiệm làm gì?", "What does Max Saver mode do?", "Turbo OFF · Saver 100% · 30/28/25%",
                "Mát nhất và pin lâu nhất, đổi lại máy chậm hơn khi làm việc nặng.\nKhi dùng pin: máy chạy êm, luôn tiết kiệm pin, màn hình dịu hơn một chút.\nKhi cắm sạc: vẫn chạy êm và mát, không tăng tốc.\nPin còn 25%: máy tự lưu công việc rồi tạm nghỉ (sớm hơn các chế độ khác).\nHợp với: pin đã chai, cả ngày không có ổ cắm, máy hay nóng.",
                "Coolest and longest battery, but slower under heavy work.\nOn battery: runs quietly, always saves battery, slightly dimmer screen.\nPlugged in: still quiet and cool, no speed boost.\nAt 25%: saves your work and hibernates (earlier than other modes).\nBest for: worn batteries, a day without an outlet, laptops that run hot.",
                "Như xe chỉ đi số 1–2: chậm hơn nhưng cực tiết kiệm và máy luôn mát.",
                "Like driving only in low gears: slower but very economical and cool.",
                ToolsSrcVi, ToolsSrcEn,
                "Không nên dùng khi chơi game / render — hãy chuyển sang Hiệu năng.",
                "Avoid for gaming/rendering.");

            // The tag "25/24/20%" ends in 20, which matches "At 20%". The tag's "Saver ≤30%"
            // matches the body's statement that battery saving starts at 30%. The tip compares
            // this mode with the Windows defaults, differing only in earlier low-battery alerts.
            E("tools.saver.bal", "⚖",
                "Chế độ Cân bằng làm gì?", "What does Balanced mode do?", "Efficient · Saver ≤30% · 25/24/20%",
                "Vừa nhanh vừa đủ pin cho việc hằng ngày.\nKhi dùng pin: chạy vừa phải; còn 30% thì tự tiết kiệm pin, màn hình dịu hơn một chút.\nKhi cắm sạc: chạy hết tốc độ.\nPin còn 20%: máy tự lưu công việc rồi tạm nghỉ.\nHợp với: văn phòng, học tập, duyệt web, họp online.",
                "Fast enough with enough battery for everyday work.\nOn battery: moderate speed; at 30% it starts saving battery with a slightly dimmer screen.\nPlugged in: full speed.\nAt 20%: saves your work and hibernates.\nBest for: office, study, browsing, online meetings.",
                "Như đi xe số tự động: tự cân giữa êm và nhanh.",
                "Like an automatic gearbox balancing comfort and speed.",
                ToolsSrcVi, ToolsSrcEn,
                "Giống chế độ mặc định của Windows nhưng báo pin yếu sớm hơn.",
                "Like Windows defaults but with earlier low-battery alerts.");

            // The tag "20/18/15%" ends in 15, which matches "At 15%". That is the lowest
            // hibernation level of the four presets. The body says battery saving never engages,
            // on battery or plugged in. The tip points back to Optimized once the heavy work is
            // done.
            E("tools.saver.perf", "🚀",
                "Chế độ Hiệu năng làm gì?", "What does Performance mode do?", "Turbo max · Saver OFF · 20/18/15%",
                "Mạnh nhất, đổi lại máy nóng hơn và hao pin nhanh hơn: nên cắm sạc.\nKhi dùng pin và khi cắm sạc: luôn chạy hết tốc độ, không tự tiết kiệm pin.\nPin còn 15%: máy tự lưu công việc rồi tạm nghỉ.\nHợp với: chơi game, đồ họa, dựng video, lập trình nặng.",
                "Most powerful, but hotter and drains faster: keep it plugged in.\nOn battery and plugged in: always full speed, never saves battery.\nAt 15%: saves your work and hibernates.\nBest for: gaming, graphics, video editing, heavy coding.",
                "Như luôn chạy hết ga: nhanh nhất nhưng tốn xăng và nóng máy.",
                "Like full throttle all the time: fastest, but hot and thirsty.",
                ToolsSrcVi, ToolsSrcEn,
                "Dùng xong nên chuyển về Tối ưu để pin bền hơn.",
                "Switch back to Optimized afterwards.");

            // The toolkit lists six groups of actions in both bodies: DNS switching with a DHCP
            // option, network reset (flush DNS, Winsock, TCP/IP), saved Wi-Fi password display,
            // trimming RAM working sets, icon cache rebuild with an Explorer restart, and DISM/SFC
            // checks. The usage paragraph says results appear in a log below the buttons.
            E("tools.repair", "🔧",
                "Mạng, DNS & Sửa lỗi hệ thống Windows", "Network, DNS & Windows repair toolkit", "DNS · Wi-Fi · RAM · SFC",
                "Bộ công cụ cứu hộ và tối ưu nhanh cho kỹ thuật viên & người dùng: đổi DNS 1 chạm (Cloudflare 1.1.1.1, Google 8.8.8.8, AdGuard, DHCP), làm mới toàn bộ kết nối mạng (Flush DNS, Reset Winsock/TCP-IP), xem lại mật khẩu Wi-Fi đã lưu trên máy, giải phóng bộ nhớ RAM đang chờ (Working Set), làm mới bộ nhớ đệm Icon/Thumbnail + khởi động lại Explorer, và kiểm tra tệp hệ thống Windows (DISM / SFC).\nCách dùng: bấm trực tiếp vào công cụ cần chạy và xem kết quả chi tiết ngay bên dưới.",
                "All-in-one network and system rescue toolkit: 1-click DNS switcher (Cloudflare 1.1.1.1, Google 8.8.8.8, AdGuard, DHCP), full network stack reset (Flush DNS, Winsock/TCP-IP), saved Wi-Fi password viewer, RAM working-set trimmer, icon cache rebuild & Explorer restart, and DISM/SFC system health check.\nHow to use: click the desired action button and review the live log output below.",
                "Như hộp đồ nghề sửa chữa nhanh trong nhà: mạng chậm, quên mật khẩu Wi-Fi hay lỗi vặt giao diện đều xử lý ngay trong 1 cú nhấp.",
                "Like a home repair kit: fix slow DNS, recover saved Wi-Fi passwords, or refresh a sluggish desktop in one click.",
                ToolsSrcVi, ToolsSrcEn,
                "Đổi DNS Cloudflare 1.1.1.1 giúp vào web nhanh và ổn định hơn.",
                "Switching to Cloudflare 1.1.1.1 DNS improves web browsing speed and stability.");

            // This body has no \n, so the description and the usage notes run as one paragraph.
            // Key colours follow the key's state: blue while a key is held, green once released.
            // Win, PrtSc and Menu report only on release. "Close" is said to carry the received
            // count back to the main page, which the tip relies on.
            E("tools.kbwin", "⌨",
                "Cách dùng bài test bàn phím", "How the keyboard test works", "Full 104",
                "Bấm từng phím thật trên bàn phím: phím đang giữ sáng xanh dương, thả ra chuyển xanh lá (đã nhận). Dòng \"Đang giữ\" cho biết số phím nhấn đồng thời tối đa. Phím Win, PrtSc, Menu có thể do Windows giữ lại nên chỉ báo khi nhả phím. Nút \"Toàn màn hình\" mở rộng sơ đồ; \"Làm lại\" xóa kết quả; \"Đóng\" lưu số phím đã nhận về trang chính.",
                "Press every real key: a held key glows blue, a released one turns green (received). The \"Holding\" line shows the maximum number of simultaneous keys. Win, PrtSc and Menu may be captured by Windows and only report on release. \"Full screen\" enlarges the map; \"Redo\" clears results; \"Close\" saves the received count back to the main page.",
                "Như chơi đàn piano: bấm phím nào thì phím đó phải kêu.",
                "Like a piano: whichever key you press should sound.",
                ToolsSrcVi, ToolsSrcEn,
                "Bấm đủ phím rồi đóng cửa sổ để lưu kết quả.",
                "Press every key, then close the window to save the result.");
        }

    }
}
