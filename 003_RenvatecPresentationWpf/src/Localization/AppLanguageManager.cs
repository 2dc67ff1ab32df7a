/*
 * Translates the WPF interface from its built-in Chinese text into English at run time, and stores
 * the chosen language. Initialize reads the saved preference or the system UI language, then sets
 * Current and the process cultures; nothing is translated unless Current is English. T turns one
 * string into English in three stages: a whole-string lookup in Exact, regex templates for
 * point-validation messages, then longest-first replacement from Phrases. Localize attaches one
 * WindowLocalizer per window. After the window loads and on later layout passes, it walks the
 * visual and logical trees, rewriting literal text and wrapping bindings so bound strings also
 * pass through T. Save only writes the preference file, so a change applies at the next
 * Initialize.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Renvatec.Presentation.Wpf.Localization;

public static partial class AppLanguageManager
{
    /// <summary>
    /// Per-user preference file under the local application data folder. It holds one JSON object
    /// with a Language culture name, written by Save and read by LoadLanguage. Its directory may
    /// not exist before the first Save.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModbusMasterStudio", "settings.json");
    /// <summary>
    /// Stays Chinese until Initialize runs. Every translation path checks IsEnglish first, so
    /// before then T returns its input and Localize attaches nothing.
    /// </summary>
    public static AppLanguage Current { get; private set; } = AppLanguage.Chinese;
    /// <summary>
    /// Read on each T call and Localize call, so it reflects the last Initialize rather than the
    /// value in the settings file.
    /// </summary>
    public static bool IsEnglish => Current == AppLanguage.English;

    /// <summary>
    /// Last segments of binding paths whose values are shown untranslated, such as names, measured
    /// values and hex frames, so data that merely contains Chinese is not rewritten by T. The empty
    /// string covers bindings with no path, which show the whole data context. Matching is ordinal
    /// and case-sensitive: a path ending in "name" is still translated. For these sources the
    /// binding's StringFormat, FallbackValue and TargetNullValue strings are still translated.
    /// </summary>
    private static readonly HashSet<string> UntranslatedProperties = new(new[]
    {
        "", "Name", "DisplayName", "DeviceName", "Device", "Window", "Point", "Unit", "Value", "RawValue",
        "EngineeringValue", "HexValue", "RawHex", "HexFrame", "SignedOrBit", "Host", "SerialPortName",
        "CurrentProjectDisplay", "CurrentProjectPath", "ActivationCode", "StatusToolTip", "PointAnalysisTitle",
        "ProjectStatus", "CsvStatus", "ManualRtuResponse", "PointName", "TargetText", "RangeText", "PreviewText",
        "SourceText", "ParseSource", "InactivePointSummary", "TrendLabel", "DisplayText", "EditText", "Error",
        "ParseError", "InlineStatusText"
    }, StringComparer.Ordinal);

    /// <summary>
    /// Whole-string translations, tried first by T. A string found here is returned directly, so
    /// complete sentences and labels get a written-out rendering instead of the word-by-word result
    /// Phrases would build. The default string comparer is ordinal, so a key must equal the entire
    /// input, including spaces, punctuation and full-width symbols. With the indexer initializer, a
    /// repeated key overwrites the earlier entry instead of throwing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Exact = new Dictionary<string, string>
    {
        ["购买并激活"] = "Purchase and Activate", ["购买授权响应缺少许可证或可信服务时间。"] = "The purchase activation response is missing the license or trusted server time.",
        ["购买授权必须对应正式套餐。"] = "A purchased license must use a paid plan.",
        ["购买授权的有效状态、产品、版本、设备或套餐验证失败，未安装授权。"] = "The purchased license failed validation of its active state, product, version, device, or plan. The license was not installed.",
        ["购买授权签名内容未处于有效状态。"] = "The signed purchased license is not in an active state.",
        ["如已有激活码，也可在此验证激活。软件内购买完成后会自动验证并安装授权，无需复制激活码。"] = "An existing activation code can also be verified here. In-app purchases automatically verify and install the license without copying a code.",
        ["付款在支付宝官方页面完成；软件查询订单服务确认付款，不以网页跳转作为付款成功依据。"] = "Payment takes place on the official Alipay page. The app confirms payment through the order service, rather than a page redirect.",
        ["¥9.90 · 31 天 · 1 台电脑"] = "¥9.90 · 31 days · 1 PC", ["¥99.00 · 366 天 · 1 台电脑"] = "¥99.00 · 366 days · 1 PC",
        ["¥168.00 · 当前大版本 · 1 台电脑"] = "¥168.00 · current major version · 1 PC", ["✓ 不自动续费"] = "✓ No automatic renewal",
        ["✓ 当前大版本永久有效"] = "✓ Perpetual for the current major version",
        ["双击工程值写入；Enter 应用配置，Esc 取消。"] = "Double-click values to write; Enter applies settings, Esc cancels.",
        ["右键打开 Try All Formats 或当前寄存器设置。"] = "Right-click for Try All Formats or Current Register Settings.",
        ["扫描目标固定为此连接；点击应用操作后，修改的配置才会生效。"] = "The scan target stays on this connection. Edited settings take effect when you apply an operation.",
        ["应用并发送一次"] = "Apply and Send Once", ["应用并识别波特率"] = "Apply and Detect Baud Rate", ["应用并循环发送"] = "Apply and Send Repeatedly", ["应用并被动监听"] = "Apply and Listen",
        ["扫描目标固定为此连接；修改配置后，点击“应用并扫描”才会生效。"] = "The scan target stays on this connection. Edited settings take effect when you click Apply and Scan.",
        ["扫描配置"] = "Scan Settings", ["选择“自动”将检测串口参数，再扫描所选范围的从站。"] = "Automatic detects serial settings, then scans slaves in the selected range.",
        ["高级扫描选项"] = "Advanced Scan Options", ["扫描结果 · 双击已响应从站可打开寄存器扫描"] = "Scan Results · Double-click a responding slave to scan its registers",
        ["应用并扫描"] = "Apply and Scan", ["停止扫描"] = "Stop Scan", ["扫描运行时可停止"] = "Stop is available while a scan is running", ["更多 ▾"] = "More ▾", ["点位表"] = "Point Table",
        ["双击工程值可预览写入；配置单元格仅修改显示与预警"] = "Double-click an engineering value to preview a write; setting cells change display and alarms.",
        ["关闭提示"] = "Dismiss", ["连接设置…"] = "Connection Settings…", ["名称 / 地址"] = "Name / Address",
        ["按点名或地址搜索，可用空格组合关键词"] = "Search point names or addresses; combine terms with spaces", ["搜索点名或地址"] = "Search point names or addresses",
        ["只看异常"] = "Abnormal Only", ["显示报警点位或质量不良的数据（含未读取、过期、断线）"] = "Show alarmed points or bad quality, including unread, expired and disconnected data",
        ["只看收藏"] = "Favorites Only", ["单元格选择"] = "Select Cells", ["拖动选择单元格区域，Ctrl+C 复制到 Excel"] = "Drag to select a cell range; Ctrl+C copies to Excel",
        ["复制所选"] = "Copy Selection", ["复制含表头的所选数据到 Excel（Ctrl+C）"] = "Copy selected data with headers to Excel (Ctrl+C)", ["复制所选（含表头）"] = "Copy Selection with Headers",
        ["复制当前单元格（含表头）"] = "Copy Current Cell with Header", ["取消收藏"] = "Remove Favorite", ["收藏点位"] = "Favorite Point",
        ["批量写入连续地址（使用逗号、分号、空格或换行分隔多个值）"] = "Write multiple values to consecutive addresses (separate values with commas, semicolons, spaces or new lines)",
        ["连接操作正在进行，请稍候"] = "A connection operation is in progress; please wait", ["设备正在扫描，请等待或停止扫描"] = "The device is scanning; wait or stop the scan",
        ["设备已连接；可以读取或断开连接"] = "The device is connected; read data or disconnect", ["请先连接设备，再读取或启动轮询"] = "Connect the device before reading or starting polling",
        ["轮询进行中；停止轮询后可读取一次"] = "Polling is active; stop polling to read once",
        ["请先停止目标设备的轮询，确认扫描权限并等待当前操作完成。"] = "Stop polling on the target device, check scan permissions and wait for the current operation to finish.",
        ["连接设备后，读取一次或开始轮询。"] = "Connect the device, then read once or start polling.",
        ["批量写入范围包含不同解析配置或不完整参数，请按点位分别写入。"] = "The batch range includes different parsing settings or incomplete parameters; write each point separately.",
        ["解析方式"] = "Parsing", ["应用"] = "Apply", ["不适用"] = "Not applicable", ["更多设置"] = "More settings", ["恢复分组默认"] = "Restore Group Default", ["恢复默认解析"] = "Restore Default Parsing",
        ["关闭此限值"] = "Disable This Limit", ["无单位"] = "No Unit", ["取消本次编辑"] = "Cancel Edit", ["应用当前值到选中参数"] = "Apply This Value to Selected Points",
        ["参数已移出当前列表，请重新选择。"] = "This point is no longer in the list. Select it again.", ["此字段或采集来源已变化，按 Esc 后重新编辑。"] = "This field or source changed. Press Esc and edit again.",
        ["单击配置值编辑，Enter 生效，Esc 取消；右键打开 Try All Formats 或当前寄存器设置。"] = "Click a setting to edit. Enter applies; Esc cancels. Right-click for Try All Formats or Current Register Settings.",
        ["当前寄存器设置"] = "Current Register Settings", ["导出从站点位表"] = "Export Slave Point Table", ["导出从站点位表…"] = "Export Slave Point Table…",
        ["导出当前从站点位表…"] = "Export Current Slave Point Table…", ["导出当前从站点位表"] = "Export Current Slave Point Table", ["导出所属从站点位表…"] = "Export Slave Point Table…",
        ["⇩  点位表"] = "⇩  Point Table", ["点位表快捷按钮"] = "Point Table Shortcut", ["Excel 工作簿 (*.xlsx)|*.xlsx"] = "Excel workbook (*.xlsx)|*.xlsx", ["导出失败"] = "Export Failed",
        ["保存路径"] = "Save path", ["包含范围外停用点位"] = "Include inactive points outside the read range", ["浏览…"] = "Browse…", ["确认覆盖"] = "Confirm overwrite",
        ["请选择导出路径。"] = "Choose an export path.", ["② 分组默认"] = "② Group Defaults", ["解析类型"] = "Data Type",
        ["用于当前寄存器分组；仅更新继承默认的参数，单独设置保持不变。"] = "Applies to this register group. Only inherited settings change; individual overrides are preserved.",
        ["预警上下限留空表示关闭；小数位留空表示自动。"] = "Leave an alarm limit blank to disable it. Leave decimal places blank for automatic formatting.",
        ["参数已变化，请重新右键选择。"] = "The point has changed. Right-click the point again.", ["剪切"] = "Cut", ["点位完整解析"] = "Point Analysis",
        ["ⓘ 双击工程值可预览写入；配置单元格仅修改显示与预警"] = "ⓘ Double-click an engineering value to preview a write; settings cells only change display and alarms",
        ["多种解析（未修改）"] = "Multiple parsings (unchanged)", ["恢复选中默认名称"] = "Restore Selected Names", ["分组默认配置"] = "Group Defaults", ["点位独立配置"] = "Point Configuration",
        ["默认解析"] = "Default Parsing", ["分组默认"] = "Group Default", ["继承默认"] = "Inherit Default", ["自定义"] = "Custom", ["不启用此限值"] = "This limit is disabled",
        ["多种值（未修改）"] = "Multiple values (unchanged)", ["全部继承"] = "All Inherited", ["部分自定义"] = "Custom Fields", ["系数"] = "Scale", ["偏移量"] = "Offset",
        ["预警下限"] = "Low Limit", ["预警上限"] = "High Limit", ["低限回差"] = "Low Hysteresis", ["高限回差"] = "High Hysteresis", ["连续样本数"] = "Consecutive Samples",
        ["小数位（空为自动）"] = "Decimals (blank = auto)", ["工程值 = 解码原值 × 系数 + 偏移量"] = "Engineering value = decoded value × scale + offset",
        ["仅修改勾选项；未勾选项保留各点位原配置。"] = "Only checked fields change; unchecked fields retain each point’s configuration.",
        ["上下限按工程值比较。单位文字不会自动换算数值；系数为 0 时不能反向写入。"] = "Limits compare engineering values. Unit labels do not convert values; zero scale disables engineering-value writes.",
        ["全部恢复继承"] = "Restore All Inheritance", ["复制配置"] = "Copy Configuration", ["粘贴配置"] = "Paste Configuration", ["工程值与预警"] = "Values & Alarms", ["解析候选"] = "Parse Candidates",
        ["选中候选后采用；应用前只改变草稿。"] = "Select a candidate to adopt it. Changes remain a draft until applied.", ["采用此解析"] = "Adopt This Parse", ["采用选中解析"] = "Adopt Selected Parse",
        ["应用到当前参数"] = "Apply to This Point", ["应用到全部参数"] = "Apply to All Points", ["仅当前分组；系数、单位和预警设置保持不变。"] = "This group only; scale, units and alarm settings are unchanged.",
        ["右键解析结果，可应用到当前参数或全部参数。"] = "Right-click a parse result to apply it to this point or all points.", ["配置已变化，请重新选择解析方式。"] = "Configuration changed. Select the parse again.",
        ["此解析方式当前不可用。"] = "This parse is currently unavailable.", ["配置选中参数"] = "Configure Selected Points", ["支持多选；点名可在主表修改。"] = "Multiple selection supported. Edit point names in the main table.",
        ["配置来源"] = "Configuration Source", ["原始寄存器"] = "Raw Registers", ["所属参数"] = "Assigned Point", ["参数列表"] = "Parameters",
        ["默认值只影响继承对应字段的参数；点位自定义值保持不变。"] = "Defaults affect inherited fields only; custom point settings remain unchanged.", ["存在未应用修改，是否放弃？"] = "Discard unapplied changes?",
        ["工程有未保存修改"] = "The project has unsaved changes", ["等待有效数据"] = "Waiting for valid data", ["未配置"] = "Unconfigured", ["活动，数据不可用"] = "Active; data unavailable",
        ["已结束"] = "Ended", ["结束时间"] = "Ended At", ["结束原因"] = "End Reason", ["阈值"] = "Threshold", ["配置变更"] = "Configuration Changed", ["规则关闭"] = "Rule Disabled",
        ["窗口关闭"] = "Window Closed", ["采集来源变更"] = "Acquisition Source Changed", ["工程点位配置格式无效。"] = "Invalid point configuration format in the project.", ["工程文件为空。"] = "The project file is empty.",
        ["数据窗口标识无效或重复。"] = "Invalid or duplicate window identifier.", ["点位配置模式或值无效。"] = "Invalid point configuration mode or value.",
        ["点位标识、名称或地址重复／无效。"] = "Point identifier, name or address is invalid or duplicated.", ["解析方式无效。"] = "Invalid parsing configuration.",
        ["读取范围超出协议地址范围。"] = "The read range exceeds the protocol address range.", ["下限必须小于上限（包括继承后的有效阈值）。"] = "The effective low limit must be less than the high limit, including inherited values.",
        ["回差必须大于或等于 0。"] = "Hysteresis must be nonnegative.", ["回差恢复边界不能倒置。"] = "Hysteresis recovery boundaries cannot be reversed.", ["连续样本数必须是 1..10000。"] = "Consecutive samples must be 1..10000.",
        ["小数位必须为空（自动）或 0..15。"] = "Decimals must be blank (automatic) or 0..15.", ["单位最长为 32 个字符。"] = "Unit labels are limited to 32 characters.",
        ["寄存器数量与解析类型不匹配。"] = "Register count does not match the parse type.", ["解析结果不是有限数值。"] = "The decoded value is not finite.", ["寄存器数据不足。"] = "Insufficient register data.",
        ["配置已变化，请关闭后重新打开设置。"] = "Configuration changed. Close and reopen settings.", ["点位配置已变化，请重新打开写入预览。"] = "Point configuration changed. Reopen the write preview.",
        ["写入必须从所选参数起始地址开始。"] = "Writing must start at the selected parameter’s address.",
        ["连续写入范围包含不同解析配置或不完整参数，请按点位分别写入。"] = "The write range includes different encodings or partial parameters. Write each point separately.", ["请选择参数。"] = "Select a parameter.",
        ["文件"] = "File", ["设备"] = "Device", ["运行"] = "Run", ["数据"] = "Data", ["诊断"] = "Diagnostics", ["视图"] = "View", ["帮助"] = "Help", ["设置"] = "Settings",
        ["寄存器扫描…"] = "Register Scan…", ["寄存器扫描"] = "Register Scan", ["寄存器扫描功能正在规划中，当前版本暂未开放。"] = "Register scanning is planned and is not available in this version yet.",
        ["扫描参数"] = "Scan Parameters", ["寄存器类型"] = "Register Type", ["起始地址（0 基）"] = "Start Address (0-based)", ["结束地址（0 基）"] = "End Address (0-based)", ["每批数量"] = "Batch Size",
        ["重试次数"] = "Retries", ["开始扫描"] = "Start Scan", ["导出寄存器扫描结果"] = "Export Register Scan Results", ["当前设备："] = "Current Device: ", ["状态："] = "Status: ", ["功能码"] = "Function",
        ["协议地址"] = "Protocol Address", ["传统地址"] = "Traditional Address", ["无符号"] = "Unsigned", ["有符号"] = "Signed", ["异常码"] = "Exception", ["错误详情"] = "Error Detail",
        ["耗时 ms"] = "Elapsed ms", ["可读取"] = "Readable", ["非法地址"] = "Illegal Address", ["通信错误"] = "Communication Error",
        ["首版按批读取 FC03/FC04；失败批次整体标记，暂不自动拆分定位单个非法地址。"] = "The first version reads FC03/FC04 in batches. Failed batches are marked as a whole and are not split into individual addresses yet.",
        ["遇到非法地址时会自动拆分读取块，逐步定位到具体不可读寄存器。"] = "Blocks are split automatically when an illegal address is returned, locating the exact unreadable registers.",
        ["结果筛选"] = "Result Filter", ["地址范围"] = "Address Range", ["至"] = "to", ["留空表示不限范围；CSV 导出当前筛选结果。"] = "Leave blank for any address; CSV exports the filtered results.",
        ["留空表示不限范围；CSV 导出当前筛选结果；扫描参数会自动保存。"] = "Leave blank for any address; CSV exports the filtered results; scan parameters are saved automatically.",
        ["明细视图"] = "Details", ["地址段视图"] = "Address Ranges", ["协议地址段"] = "Protocol Range", ["传统地址段"] = "Traditional Range", ["数量"] = "Count", ["详情"] = "Detail",
        ["筛选起始协议地址"] = "Filter start protocol address", ["筛选结束协议地址"] = "Filter end protocol address",
        ["仅可读取地址段可以创建寄存器分组；超过 125 个寄存器时自动拆分。"] = "Only readable ranges can create register groups; ranges over 125 registers are split automatically.",
        ["创建寄存器分组…"] = "Create Register Groups…", ["双击已响应的从站，打开寄存器扫描"] = "Double-click a responding slave to open Register Scan",
        ["另一台设备正在执行寄存器扫描，请先停止或关闭该扫描窗口。"] = "Another device is being scanned. Stop or close that Register Scan window first.",
        ["此设备已有扫描或串口诊断操作正在运行。"] = "A scan or serial diagnostic operation is already running on this device.",
        ["设备正在执行扫描或串口诊断，请等待操作完成后再启动轮询。"] = "The device is running a scan or serial diagnostic operation. Wait for it to finish before starting polling.",
        ["语言"] = "Language", ["简体中文"] = "Simplified Chinese", ["英文"] = "English", ["确定"] = "OK", ["取消"] = "Cancel", ["关闭"] = "Close", ["保存"] = "Save", ["打开"] = "Open",
        ["删除"] = "Delete", ["新增"] = "Add", ["编辑"] = "Edit", ["刷新"] = "Refresh", ["重置"] = "Reset", ["清空"] = "Clear", ["全部"] = "All", ["自动"] = "Auto", ["状态"] = "Status",
        ["名称"] = "Name", ["地址"] = "Address", ["数值"] = "Value", ["时间"] = "Time", ["方向"] = "Direction", ["协议"] = "Protocol", ["连接"] = "Connect", ["断开"] = "Disconnect",
        ["已连接"] = "Connected", ["未连接"] = "Disconnected", ["读取一次"] = "Read Once", ["开始"] = "Start", ["停止"] = "Stop", ["暂停"] = "Pause", ["继续"] = "Resume", ["确认"] = "Acknowledge",
        ["筛选"] = "Filter", ["活动"] = "Active", ["已恢复"] = "Recovered", ["未确认"] = "Unacknowledged", ["可用"] = "Available", ["受限"] = "Restricted", ["未知"] = "Unknown",
        ["关于与授权 - Modbus Studio"] = "About & License - Modbus Studio", ["关于与授权…"] = "About & License…", ["月度授权"] = "Monthly License", ["年度授权"] = "Annual License",
        ["永久授权"] = "Perpetual License", ["推荐"] = "Recommended", ["是"] = "Yes", ["否"] = "No", ["错误"] = "Error", ["警告"] = "Warning"
    };

    /// <summary>
    /// Substring translations for text that neither Exact nor the validation patterns handled.
    /// Building the dictionary first collapses repeated keys, keeping the last value. The pairs are
    /// then sorted by key length, longest first, so a long phrase is replaced before shorter keys
    /// inside it can break it apart. For example, 开始 / 停止当前轮询 matches its own entry whole; if 停止,
    /// 当前 or 轮询 ran first, that entry could never match. Some values are empty, which deletes that
    /// text from the result.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] Phrases = new Dictionary<string, string>
    {
        ["Modbus 主站调试、诊断与监控工具"] = "Modbus master debugging, diagnostics, and monitoring tool",
        ["新增 Modbus 从站"] = "Add Modbus Slave", ["创建默认寄存器分组"] = "create default register group",
        ["请输入从站地址"] = "Enter the slave address", ["允许范围"] = "Allowed range", ["创建从站"] = "Create Slave",
        ["关于 Modbus Studio"] = "About Modbus Studio", ["报警中心"] = "Alarm Center", ["通信监视"] = "Communication Monitor",
        ["总线扫描"] = "Bus Scan", ["工作区事件"] = "Workspace Events", ["寄存器分组"] = "Register Group", ["数据窗口"] = "Data Window",
        ["设备设置"] = "Device Settings", ["寄存器组设置"] = "Register Group Settings", ["打开工程"] = "Open Project",
        ["保存工程"] = "Save Project", ["另存为"] = "Save As", ["新增设备"] = "Add Device", ["新增从站"] = "Add Slave",
        ["连接当前设备"] = "Connect Current Device", ["断开当前设备"] = "Disconnect Current Device", ["连接全部设备"] = "Connect All Devices",
        ["断开全部设备"] = "Disconnect All Devices", ["启动全部轮询"] = "Start All Polling", ["停止全部轮询"] = "Stop All Polling",
        ["开始 / 停止当前轮询"] = "Start / Stop Current Polling", ["开始 / 停止当前记录"] = "Start / Stop Current Recording",
        ["导出 CSV"] = "Export CSV", ["清除筛选"] = "Clear Filters", ["确认选中"] = "Acknowledge Selected",
        ["全部确认"] = "Acknowledge All", ["清除已恢复"] = "Clear Recovered", ["发生时间"] = "Occurred At", ["恢复时间"] = "Recovered At",
        ["已确认"] = "Acknowledged", ["级别"] = "Severity", ["功能码"] = "Function Code", ["十六进制报文"] = "Hex Frame",
        ["状态 / 错误"] = "Status / Error", ["解析值"] = "Parsed Value", ["波特率"] = "Baud Rate", ["校验位"] = "Parity",
        ["数据位"] = "Data Bits", ["停止位"] = "Stop Bits", ["响应超时"] = "Response Timeout", ["连接超时"] = "Connection Timeout",
        ["请求间隔"] = "Request Interval", ["授权状态"] = "License Status", ["激活码"] = "Activation Code",
        ["刷新授权"] = "Refresh License", ["在线激活"] = "Online Activation", ["离线激活"] = "Offline Activation",
        ["激活"] = "Activate", ["程序启动失败"] = "Application startup failed", ["程序运行失败"] = "Application runtime failure",
        ["操作失败"] = "Operation failed", ["无法打开"] = "Unable to open", ["是否继续"] = "Continue?", ["等待操作"] = "Waiting",
        ["等待扫描"] = "Waiting to scan", ["扫描从站"] = "Scan Slaves", ["检测波特率并扫描从站"] = "Detect baud rate and scan slaves",
        ["未选择"] = "Not selected", ["创建通信设备，或打开已经保存的工作区工程。"] = "Create a communication device or open a saved workspace project.",
        ["从设备树选择已有分组，或为当前设备创建新的寄存器分组。"] = "Select an existing group in the device tree or create a new register group.",
        ["报警规则：工程值低于低阈值或高于高阈值时触发；留空表示不启用对应阈值。"] = "Alarm rule: triggered below the low threshold or above the high threshold. Leave blank to disable a threshold.",
        ["工程值 = 原始值 × Scale + Offset。字节序主要影响 32/64 位数据。"] = "Engineering value = raw value × Scale + Offset. Byte order mainly affects 32/64-bit data.",
        ["定义读取范围和刷新频率。修改功能码或地址前建议停止轮询。"] = "Define the read range and refresh rate. Stop polling before changing the function code or address.",
        ["请求只发送一次且不自动重试；完成后自动回读。"] = "The request is sent once without retry; values are read back afterward.",
        ["成功后自动回读；结果未知时不会显示为成功。"] = "Values are read back after success; an uncertain result is never shown as successful.",
        ["我已核对目标设备、Slave ID、协议地址和写入值，并确认允许执行本次写入。"] = "I verified the target device, Slave ID, protocol address, and value, and authorize this write.",
        ["选择固定波特率会直接更新当前 RTU 连接；选择“自动”后，将使用下方起始和结束 Slave ID 检测波特率，再自动扫描从站。"] = "A fixed baud rate updates the RTU connection directly. Auto detects the baud rate over the Slave ID range, then scans slaves.",
        ["波特率识别会逐字节比较实际与期望报文；长度和内容全部一致时，才将该波特率判定为匹配。"] = "Baud detection compares actual and expected frames byte by byte; both length and content must match.",
        ["输入购买后获得的月付、年付或永久版激活码。激活结果必须通过产品公钥验证后才会生效。"] = "Enter the monthly, annual, or perpetual activation code. Activation takes effect only after signature verification.",
        ["验证签名、产品版本、有效期及设备绑定，通过后写入 DPAPI 安全缓存。"] = "Verify the signature, product version, expiry, and device binding, then store it securely with DPAPI.",
        ["适用于不能访问激活服务的隔离网络设备。许可证私钥始终留在发行方。"] = "For isolated devices that cannot access the activation service. The private signing key remains with the issuer.",
        ["把请求文件交给授权门户或客服，由服务端签发与本机绑定的许可证。"] = "Submit the request file to the licensing portal or support to issue a device-bound license.",
        ["导入失败不会覆盖已有有效许可证。"] = "A failed import will not overwrite an existing valid license.",
        ["客户端不会生成或持有签发私钥。"] = "The client never generates or stores the private signing key.",
        ["应用不处理银行卡信息；购买、续费和退款由许可证供应商托管页面完成。"] = "The app does not process payment-card data; purchases, renewals, and refunds are handled by the license provider.",
        ["三种计划使用同一套安全激活流程；最终价格、席位和升级权益以发行方订单页面为准。"] = "All plans use the same secure activation flow. Final pricing, seats, and upgrades follow the issuer's order page.",
        ["清除本机会删除当前用户的加密授权缓存，但不会改变服务器席位，也不会删除工程、CSV 或日志。"] = "Clearing this device removes the current user's encrypted license cache without changing server seats or deleting projects, CSV files, or logs.",
        ["导出产品版本和不可逆设备绑定摘要，不包含工程和通信数据。"] = "Export the product version and irreversible device-binding digest; project and communication data are excluded.",
        ["许可证状态不会影响工程查看和数据导出。"] = "License status does not affect project viewing or data export.",
        ["激活码与当前设备绑定，应用不会记录完整激活码。"] = "The activation code is bound to this device; the app never logs the complete code.",
        ["修改即时生效；连接中的设备请先断开，再调整通信参数。"] = "Changes take effect immediately. Disconnect the device before changing communication settings.",
        ["串口格式必须与从站一致；不确定时可使用总线扫描识别。"] = "Serial format must match the slave. Use Bus Scan to detect it if uncertain.",
        ["点名和解析设置可直接调整；修改地址、数量或功能码前建议停止轮询。"] = "Point names and parsing can be adjusted directly. Stop polling before changing address, quantity, or function code.",
        ["报警恢复后保留历史；确认操作只记录处置状态，不会改变设备状态。"] = "Recovered alarms remain in history; acknowledgment records handling status without changing device state.",
        ["缓存上限 5000 条；选择报文后，下方显示协议解析字段。"] = "Up to 5,000 items are retained. Select a frame to view parsed protocol fields below.",
        ["最多保留 1000 条事件，最新事件显示在最前。"] = "Up to 1,000 events are retained, newest first.",
        ["最多 12 个序列 · 滚轮缩放 · 拖动平移 · 双击复位"] = "Up to 12 series · wheel to zoom · drag to pan · double-click to reset",
        ["双击可写点位，预览编码并确认后写入"] = "Double-click a writable point, preview the encoding, then confirm the write",
        ["双击点位名称即可修改；地址和当前值保持只读。"] = "Double-click a point name to edit it; address and current value remain read-only.",
        ["产品激活中心"] = "Product Activation Center", ["关于与授权"] = "About & License", ["授权概览"] = "License Overview", ["套餐与权益"] = "Plans & Benefits",
        ["设备与恢复"] = "Device & Recovery", ["授权能力"] = "Licensed Capabilities", ["授权类型"] = "License Type", ["当前设备绑定"] = "Current Device Binding",
        ["设备绑定摘要"] = "Device Binding Digest", ["本机授权缓存"] = "Local License Cache", ["仅清除本机缓存"] = "Clear Local Cache Only", ["选择许可证期限"] = "Choose License Term",
        ["月付"] = "Monthly", ["年付 · 推荐"] = "Annual · Recommended", ["永久买断"] = "Perpetual", ["按月续费"] = "Monthly renewal", ["按年续费"] = "Annual renewal",
        ["完整桌面功能"] = "Full desktop features", ["无订阅到期"] = "No subscription expiry", ["完整连接、扫描和轮询"] = "Full connection, scanning, and polling",
        ["到期及宽限状态提示"] = "Expiry and grace-period alerts", ["离线宽限与设备换机"] = "Offline grace period and device transfer", ["大版本升级权益以订单为准"] = "Major-version upgrades follow the order terms",
        ["授权状态自动刷新"] = "Automatic license refresh", ["安全写入与协议监视"] = "Safe writes and protocol monitoring", ["离线激活流程"] = "Offline Activation Process", ["生成请求文件"] = "Generate Request File",
        ["联网设备签发"] = "Issue on an Online Device", ["导入许可证"] = "Import License", ["保存请求文件"] = "Save Request File", ["验证并激活"] = "Verify and Activate", ["刷新现有授权"] = "Refresh Existing License",
        ["数据窗口设置"] = "Data Window Settings", ["基本信息"] = "Basic Information", ["读取功能"] = "Read Function", ["地址显示方式"] = "Address Display Mode", ["点位名称"] = "Point Name",
        ["全部恢复默认名称"] = "Restore All Default Names", ["低报警阈值"] = "Low Alarm Threshold", ["高报警阈值"] = "High Alarm Threshold", ["通信参数"] = "Communication Parameters",
        ["重连与健康"] = "Reconnect & Health", ["自动重连与通信健康"] = "Automatic Reconnect & Communication Health", ["自动重连（仅对读取操作重试）"] = "Automatic reconnect (retry reads only)",
        ["最大重连次数"] = "Maximum Reconnect Attempts", ["重连延迟"] = "Reconnect Delay", ["通信健康"] = "Communication Health", ["握手 / 流控"] = "Handshake / Flow Control",
        ["发送缓冲"] = "Send Buffer", ["接收缓冲"] = "Receive Buffer", ["写入超时"] = "Write Timeout", ["设备导航"] = "Device Navigation", ["尚未创建设备"] = "No devices created",
        ["尚未选择寄存器分组"] = "No register group selected", ["新增设备并选择 TCP 或串口连接方式"] = "Add a device and choose TCP or serial connection", ["文件快捷按钮"] = "File Toolbar",
        ["连接快捷按钮"] = "Connection Toolbar", ["运行快捷按钮"] = "Run Toolbar", ["记录快捷按钮"] = "Recording Toolbar", ["显示点位解析视图"] = "Show Point Analysis",
        ["紧凑工具栏"] = "Compact Toolbar", ["工作区通信与审计事件"] = "Workspace Communication & Audit Events",
        ["清除当前内存中的全部工作区事件"] = "Clear all workspace events currently in memory", ["事件操作"] = "Event Actions", ["清空事件"] = "Clear Events",
        ["证据 / 错误"] = "Evidence / Error", ["多序列实时趋势"] = "Multi-series Live Trend", ["趋势操作"] = "Trend Actions", ["导出趋势 CSV"] = "Export Trend CSV",
        ["清空当前趋势"] = "Clear Current Trend", ["报文操作"] = "Frame Actions", ["筛选条件"] = "Filter Criteria", ["被动监听"] = "Passive Listening",
        ["循环发送"] = "Repeat Send", ["发送一次"] = "Send Once", ["串口原始报文模式"] = "Raw Serial Frame Mode", ["允许发送原始报文"] = "Allow Raw Frame Transmission",
        ["最终请求预览"] = "Final Request Preview", ["实际接收字节"] = "Actual Received Bytes", ["期望接收字节"] = "Expected Received Bytes", ["匹配掩码"] = "Match Mask", ["循环次数"] = "Repeat Count",
        ["循环间隔"] = "Repeat Interval", ["字节间超时"] = "Inter-byte Timeout", ["自动扫描候选波特率"] = "Auto-scan Baud Candidates", ["连续确认次数"] = "Consecutive Confirmations",
        ["数据位候选"] = "Data-bit Candidates", ["校验位候选"] = "Parity Candidates", ["停止位候选"] = "Stop-bit Candidates", ["起始 Slave ID"] = "Starting Slave ID",
        ["结束 Slave ID"] = "Ending Slave ID", ["探测地址"] = "Probe Address", ["扫描进度"] = "Scan Progress", ["扫描类型"] = "Scan Type", ["有效响应"] = "Valid Response",
        ["候选值"] = "Candidate", ["导出结果"] = "Export Results", ["导出历史"] = "Export History", ["保存模板"] = "Save Template", ["打开模板"] = "Open Template",
        ["写入前必须复核"] = "Review Required Before Writing", ["确认并写入一次"] = "Confirm and Write Once", ["仅修改本次写入目标，不改变轮询起始地址"] = "Change this write target only; do not change the polling start address",
        ["连续写入"] = "Continuous Write", ["当前显示值"] = "Current Display Value", ["新值"] = "New Value", ["写入类型"] = "Write Type", ["仅线圈 / 保持寄存器可写"] = "Only coils / holding registers are writable",
        ["返回寄存器列表"] = "Resulting Register List", ["确认写入"] = "Confirm Write",
        ["请输入从站地址（Slave ID）。标准 Modbus 地址范围为 1–247。"] = "Enter the slave address (Slave ID). The standard Modbus range is 1–247.",
        ["工业 Modbus 主站调试、诊断与监控工具"] = "Industrial Modbus master debugging, diagnostics, and monitoring tool",
        ["使用默认浏览器打开官网"] = "Open the official website in the default browser",
        ["前往淘宝购买授权"] = "Purchase a license on Taobao",
        ["加入用户交流群"] = "Join the user community",
        ["提交使用问题或改进建议"] = "Submit an issue or suggestion",
        ["官网"] = "Website", ["支持"] = "Support",
        ["激活中心"] = "Activation Center", ["版本"] = "Version", ["输入激活码"] = "Enter activation code", ["有效期"] = "Validity", ["活动"] = "Active", ["数据点"] = "Data Point", ["高限"] = "High Limit", ["展开后可发送任意协议字节"] = "Expand to send arbitrary protocol bytes", ["未选择连接"] = "No connection selected",
        ["FC01/02：1..2000 点；FC03/04：1..125 个寄存器。"] = "FC01/02: 1–2000 points; FC03/04: 1–125 registers.", ["Modbus TCP / RTU 探测请求参数"] = "Modbus TCP / RTU Probe Request Parameters", ["RTU 串口参数"] = "RTU Serial Parameters",
        ["RTU 从站扫描"] = "RTU Slave Scan", ["TCP 从站扫描"] = "TCP Slave Scan", ["匹配"] = "Match", ["参数"] = "Parameters", ["发送内容"] = "Payload", ["地址长度"] = "Address Length", ["实际接收字节（只读）"] = "Actual Received Bytes (read-only)", ["按原始报文识别波特率"] = "Detect Baud Rate from Raw Frames", ["探测地址（0 基）"] = "Probe Address (zero-based)",
        ["操作"] = "Actions", ["数据格式"] = "Data Format", ["期望接收字节（手动填写）"] = "Expected Received Bytes (manual)", ["格式"] = "Format", ["清空历史"] = "Clear History", ["耗时"] = "Duration", ["自动扫描候选波特率（逗号分隔）"] = "Auto-scan Baud Candidates (comma-separated)", ["追加 Modbus CRC（可选）"] = "Append Modbus CRC (optional)", ["高级"] = "Advanced", ["全文"] = "Full Text", ["关联"] = "Correlation", ["字段"] = "Field", ["字节"] = "Bytes", ["层"] = "Layer",
        ["读取与轮询"] = "Read & Poll", ["数据解析"] = "Data Parsing", ["点位与报警"] = "Points & Alarms", ["周期"] = "Interval", ["序号"] = "No.", ["当前值"] = "Current Value", ["数据类型"] = "Data Type",
        ["窗口名称"] = "Window Name", ["质量"] = "Quality", ["DTR 启用"] = "Enable DTR", ["RTS 常开"] = "RTS Always On", ["设备名称"] = "Device Name", ["连接方式"] = "Connection Mode", ["配置目标主机和通信时序；超时单位均为毫秒。"] = "Configure the target host and communication timing; all timeouts are in milliseconds.", ["使用激活码"] = "Use an Activation Code", ["宽限截止"] = "Grace Period Ends", ["当前大版本永久"] = "Perpetual for Current Major Version", ["服务配置"] = "Service Configuration",
        ["激活码不会写入日志或工程文件"] = "The activation code is never written to logs or project files",
        ["个寄存器"] = " registers", ["已连接"] = " connected", ["项"] = " items", ["开始轮询"] = "Start Polling", ["读取一次"] = "Read Once", ["断开当前"] = "Disconnect Current", ["连接当前"] = "Connect Current", ["十六进制"] = "Hex", ["原始十六进制"] = "Raw Hex", ["原始寄存器"] = "Raw Registers", ["寄存器"] = "Registers", ["开始或停止当前寄存器组 CSV 记录"] = "Start or stop CSV recording for the current register group",
        ["开始或停止当前寄存器组轮询"] = "Start or stop polling for the current register group", ["报警"] = "Alarms", ["拖动调整设备导航宽度"] = "Drag to resize device navigation", ["更新时间"] = "Updated At", ["有符号值 / 位"] = "Signed Value / Bit",
        ["点位信息"] = "Point Information", ["点名"] = "Point Name", ["读取当前寄存器组一次"] = "Read the current register group once", ["连接设备树中当前选中的设备"] = "Connect the selected device in the device tree", ["通信成功率"] = "Communication Success Rate", ["实时趋势"] = "Live Trend",
        ["工作区通信与审计事件 · 关闭窗口后继续记录"] = "Workspace Communication & Audit Events · recording continues after closing the window", ["Slave ID / 本次写入地址"] = "Slave ID / Address for This Write", ["连续写入（使用逗号、分号、空格或换行分隔多个值）"] = "Continuous Write (separate values with commas, semicolons, spaces, or new lines)", ["只读"] = "read-only", ["大版本"] = "Major Version", ["手动填写"] = "manual", ["逗号分隔"] = "comma-separated", ["停止"] = "Stop",
        ["地址"] = "Address", ["语言 / Language"] = "Language", ["未保存工程"] = "Unsaved project", ["当前配置"] = "Current Configuration", ["点位"] = "Data Point", ["工程值"] = "Engineering Value", ["原始值"] = "Raw Value",
        ["单位"] = "Unit", ["描述"] = "Description", ["类型"] = "Type", ["字节序"] = "Byte Order", ["数量"] = "Quantity", ["串口"] = "Serial Port", ["主机"] = "Host", ["端口"] = "Port", ["记录"] = "Record",
        ["轮询"] = "Polling", ["设备"] = "Device", ["从站"] = "Slave", ["工程"] = "Project", ["打开"] = "Open", ["保存"] = "Save", ["文件"] = "File", ["设置"] = "Settings", ["复制"] = "Copy", ["粘贴"] = "Paste",
        ["删除"] = "Delete", ["新增"] = "Add", ["当前"] = "Current", ["全部"] = "All", ["显示"] = "Show", ["隐藏"] = "Hide", ["成功"] = "succeeded", ["失败"] = "failed", ["正在处理"] = "Processing", ["未配置"] = "not configured",
        ["有效"] = "Active", ["已到期"] = "Expired", ["已撤销"] = "Revoked", ["未激活"] = "Not activated", ["年付"] = "Annual", ["永久"] = "Perpetual", ["许可证"] = "license", ["请输入"] = "Enter ",
        ["选择"] = "Select", ["状态"] = "Status", ["错误"] = "Error", ["上限"] = "limit", ["条"] = "items", ["毫秒"] = "milliseconds", ["秒"] = "seconds", ["必须是"] = " must be ", ["不能小于"] = " cannot be less than ", ["不能超过"] = " cannot exceed ", ["无效"] = "Invalid", ["允许值"] = "Allowed values", ["范围"] = "range",
        ["结束地址"] = "end address", ["协议地址"] = "protocol address", ["起始地址"] = "start address", ["有限数值"] = "finite number", ["非零"] = "non-zero ", ["格式不正确"] = "has an invalid format", ["已经打开"] = "is already open",
        ["当前不存在"] = "is not currently available", ["已经拔出"] = "has been disconnected", ["被其他程序或设备连接占用"] = "is in use by another application or device", ["不可用、已断开或驱动异常"] = "is unavailable, disconnected, or has a driver error",
        ["请重新选择"] = "Select it again", ["请先"] = "Please ", ["必须选择"] = "Select ", ["请填写"] = "Enter ", ["请打开"] = "Open ", ["请单击"] = "Click ", ["勾选"] = "select ", ["不允许执行"] = "does not allow ",
        ["后重试"] = "and try again", ["已安全保存"] = "has been stored securely", ["已配置"] = "is configured", ["尚未配置"] = "is not configured", ["状态正常"] = "is valid", ["已刷新"] = "has been refreshed",
        ["已生成"] = "has been generated", ["已验证并安全保存"] = "has been verified and stored securely", ["本地授权缓存"] = "local license cache", ["服务器席位"] = "server seat", ["签名公钥"] = "signature public key", ["授权服务器"] = "license server",
        ["无法访问"] = "is unavailable", ["服务不可用"] = "Service Unavailable", ["设备不匹配"] = "Device Mismatch", ["验证失败"] = "Verification Failed", ["宽限期"] = "Grace Period", ["无许可证"] = "No License",
        ["连接设备"] = "Connect Device", ["查看与导出数据"] = "View and Export Data", ["安全写入"] = "Safe Write", ["导入离线许可证"] = "Import Offline License", ["保存离线激活请求"] = "Save Offline Activation Request",
        ["清除本机缓存"] = "Clear Local Cache", ["停用设备"] = "Deactivate Device", ["停用本机授权"] = "Deactivate This Device", ["离线许可证"] = "offline license", ["离线请求"] = "offline request", ["JSON 文件"] = "JSON files", ["打开链接失败"] = "Failed to Open Link",
        ["无法打开链接"] = "Unable to open the link", ["确定停用"] = "Deactivate ", ["并释放席位吗"] = "and release its seat?", ["不会被删除"] = "will not be deleted", ["将向授权服务停用"] = "The licensing service will deactivate ",
        ["仅清除"] = "Clear only ", ["当前 Windows 用户"] = "the current Windows user", ["加密许可证缓存"] = "encrypted license cache", ["不会释放"] = "will not release ", ["用户工程"] = "user projects",
        ["日志"] = "logs", ["读线圈"] = "Read Coils", ["读离散输入"] = "Read Discrete Inputs", ["读保持寄存器"] = "Read Holding Registers", ["读输入寄存器"] = "Read Input Registers", ["线圈"] = "Coil", ["离散输入"] = "Discrete Input", ["保持寄存器"] = "Holding Register", ["输入寄存器"] = "Input Register", ["位解析"] = "Bit Parsing",
        ["16 位解析"] = "16-bit Parsing", ["32 位整数"] = "32-bit Integer", ["32 位浮点"] = "32-bit Float", ["64 位整数"] = "64-bit Integer", ["64 位浮点"] = "64-bit Float", ["传统分区地址"] = "Traditional Address", ["协议 0 基"] = "Protocol Zero-based", ["用户 1 基"] = "User One-based", ["低限"] = "Low Limit", ["监视中"] = "Monitoring", ["已暂停"] = "Paused", ["暂停监视"] = "Pause Monitoring", ["继续监视"] = "Resume Monitoring", ["监听中"] = "Listening", ["等待响应"] = "Waiting for response", ["等待有效输入"] = "Waiting for valid input", ["待执行"] = "Pending", ["未读取"] = "Not Read", ["尚无数据"] = "No Data", ["尚无有效数据"] = "No Valid Data", ["尚无有效原始数据"] = "No Valid Raw Data", ["良好"] = "Good", ["陈旧"] = "Stale", ["正常"] = "Normal", ["不匹配"] = "Mismatch", ["未比较"] = "Not Compared", ["与期望报文一致"] = "Matches Expected Frame", ["与期望报文不一致"] = "Does Not Match Expected Frame", ["未设置期望报文"] = "Expected Frame Not Set", ["扫描已取消"] = "Scan Canceled", ["扫描失败"] = "Scan Failed", ["扫描结果已导出"] = "Scan results exported", ["正在扫描"] = "Scanning", ["正在测试"] = "Testing", ["正在比较"] = "Comparing", ["预计剩余"] = "estimated remaining", ["每候选确认"] = "confirm each candidate", ["候选响应"] = "candidate responses", ["已响应"] = "responses", ["扫描完成"] = "scan completed", ["检测完成"] = "detection completed", ["未发现有效组合"] = "no valid combination found", ["已应用"] = "applied", ["多个候选"] = "multiple candidates", ["没有波特率返回匹配的报文"] = "no baud rate returned a matching frame", ["报文一致"] = "matching frames",
        ["报文不一致"] = "frame mismatch", ["实际"] = "actual", ["期望报文"] = "expected frame", ["写入结果未知"] = "Write Result Unknown", ["禁止自动重试"] = "automatic retry is disabled", ["设备拒绝写入"] = "Device Rejected Write", ["设备异常"] = "Device Exception", ["设备尚未连接"] = "Device is not connected",
        ["设备尚未建立可用连接"] = "Device has no usable connection", ["轮询中"] = "Polling", ["轮询队列繁忙"] = "Polling queue is busy", ["本周期已跳过"] = "this cycle was skipped", ["CSV 已停止并完成写入"] = "CSV stopped and writing completed", ["CSV 已停止"] = "CSV stopped",
        ["CSV 队列已满"] = "CSV queue is full", ["部分样本被丢弃"] = "some samples were dropped", ["正在记录"] = "Recording", ["开始记录"] = "Start Recording", ["停止记录"] = "Stop Recording", ["最后更新"] = "Last Updated",
        ["已停止"] = "Stopped", ["已断开"] = "Disconnected", ["安全状态"] = "safe state", ["状态已加载"] = "status loaded", ["启动时已自动刷新"] = "automatically refreshed at startup", ["启动时自动刷新失败"] = "Startup refresh failed", ["工程已原子保存"] = "Project saved atomically",
        ["已保存"] = "Saved", ["已打开工程"] = "Project opened", ["已打开"] = "Opened", ["已删除"] = "Deleted", ["已复制"] = "Copied", ["已粘贴"] = "Pasted", ["在 "] = "In ", ["新建"] = "created", ["组"] = " groups",
        ["报警事件"] = "alarm events", ["导出扫描结果"] = "Export Scan Results", ["导出报警事件"] = "Export Alarm Events", ["导出通信报文"] = "Export Communication Frames", ["已导出"] = "exported", ["完成"] = "completed", ["已取消"] = "canceled",
        ["缩放"] = "Zoom", ["滚轮缩放"] = "wheel to zoom", ["拖动平移"] = "drag to pan", ["双击复位"] = "double-click to reset", ["CSV 文件"] = "CSV files", ["串口协议模板"] = "Serial Protocol Template",
        ["记录 Modbus 数据"] = "Record Modbus Data", ["打开 Modbus 工程"] = "Open Modbus Project", ["保存 Modbus 工程"] = "Save Modbus Project", ["Modbus 工程"] = "Modbus projects", ["打开失败"] = "Open Failed", ["保存失败"] = "Save Failed",
        ["无法打开工程"] = "Unable to open project", ["无法保存工程"] = "Unable to save project", ["原工程文件保持不变"] = "The original project file remains unchanged", ["关于与激活"] = "About & Activation", ["无法打开关于与激活窗口"] = "Unable to open the About & Activation window",
        ["删除从站"] = "Delete Slave", ["确定删除从站"] = "Delete slave", ["该从站下的"] = "The slave's ", ["也会被删除"] = "will also be deleted", ["左侧"] = "left", ["中选择一个"] = "and select a",
        ["当前许可证未开启总线扫描"] = "The current license does not include Bus Scan", ["授权"] = "License", ["服务"] = "Service", ["在线服务"] = "Online service", ["激活服务"] = "activation service", ["请求"] = "request", ["入口"] = "option",
        ["此设备"] = "This device", ["已停用"] = "has been deactivated", ["已清除"] = "has been cleared", ["状态未改变"] = "status is unchanged", ["释放席位"] = "release its seat", ["已存在"] = "already exists", ["其他"] = "another",
        ["公钥配置"] = "public-key configuration",
        ["启动"] = "Start", ["确认次数"] = "Confirmation count", ["确认"] = "Confirm", ["次"] = " times", ["候选"] = "candidate", ["包含"] = "contains", ["发现"] = "found", ["响应"] = "responses", ["已恢复"] = "Recovered",
        ["长度"] = "Length", ["不支持"] = "Unsupported", ["模板版本"] = "template version", ["或"] = "or", ["历史"] = "history", ["参数检测"] = "parameter detection", ["组合"] = "combination", ["完整的字节"] = "complete bytes",
        ["例如"] = "for example", ["协议模板"] = "protocol template", ["已加载"] = "loaded", ["协议错误"] = "Protocol Error", ["原始串口"] = "raw serial", ["原始协议"] = "raw protocol", ["原始报文"] = "raw frame", ["可能触发"] = "may trigger",
        ["设备动作"] = "device actions", ["请求失败"] = "request failed", ["请求完成"] = "request completed", ["请求已取消"] = "request canceled", ["识别失败"] = "detection failed", ["识别完成"] = "detection completed", ["识别已取消"] = "detection canceled",
        ["识别波特率"] = "Detect Baud Rate", ["原始波特率"] = "Raw Baud Rate", ["必须为"] = " must be ", ["大于 0 的整数"] = "an integer greater than 0", ["且"] = "and", ["高级模式"] = "advanced-mode", ["的从站"] = " slave ",
        ["全部连接断开"] = "all connections disconnected", ["写入保护开启"] = "write protection enabled", ["保留"] = "retaining", ["保持断开"] = "kept disconnected", ["轮询未启动"] = "polling not started", ["当前位值"] = "Current Bit Value",
        ["当前数据区"] = "The current data area", ["仅"] = "only", ["允许写入"] = "can be written", ["为自动"] = "is Auto", ["执行"] = "run ", ["检测并确定"] = "detection and determine", ["没有可用的"] = "has no available",
        ["共"] = "total", ["扫描间隔"] = "Scan interval", ["收到"] = "Received", ["数据无效"] = "Invalid Data", ["无法创建默认设备"] = "Unable to create the default device", ["校验位或停止位"] = "Parity or stop bits",
        ["模板文件为空"] = "The template file is empty", ["完整解析"] = "fully parsed", ["上方任意"] = "any above", ["被动监听前"] = "Before passive listening,", ["固定波特率"] = "a fixed baud rate", ["解析状态"] = "Parsing Status",
        ["会重复发送"] = "repeatedly sends", ["所有轮询任务再扫描"] = "all polling tasks before scanning", ["将使用它与"] = "uses it to compare with the", ["进行比较"] = "", ["请求报文"] = "Request frame",
        ["十六进制字符"] = "hex characters", ["超时"] = "Timeout", ["连接失败"] = "Connection Failed", ["通信报文"] = "Communication frames", ["需要激活产品后才能继续使用此功能"] = "Activate the product to use this feature",
        ["启动该从站全部轮询"] = "Start All Polling for This Slave", ["停止该从站全部轮询"] = "Stop All Polling for This Slave", ["开始 / 停止记录"] = "Start / Stop Recording", ["开始 / 停止轮询"] = "Start / Stop Polling",
        ["断开设备"] = "Disconnect Device",
        ["吗"] = "?", ["语言设置已保存，重启应用后切换为简体中文。"] = "Language preference saved. Restart the application to use Simplified Chinese.",
        ["请先在左侧设备树中选择一个 TCP 或 Serial RTU 连接。"] = "Select a TCP or Serial RTU connection in the device tree first.", ["最多写入"] = "can write at most", ["值"] = "Value", ["多个值需要"] = "Multiple values require ", ["写入范围超过"] = "The write range exceeds", ["反向编码"] = "reverse encoding",
        ["按"] = "Encode using ", ["无效线圈值"] = "Invalid coil value",
        ["个"] = "",
        ["确定停用当前设备授权并释放席位吗？\n工程、CSV 和日志不会被删除。"] = "Deactivate this device and release its seat?\nProjects, CSV files, and logs will not be deleted.",
        ["在线服务尚未配置，可使用离线激活"] = "The online service is not configured. Offline activation is available.",
        ["已仅清除本机授权缓存；服务器席位状态未改变。"] = "The local license cache was cleared; the server seat is unchanged.",
        ["仅清除当前 Windows 用户的加密许可证缓存，不会释放服务器席位。是否继续？"] = "This clears only the current Windows user's encrypted license cache and does not release the server seat. Continue?",
        ["将向授权服务停用当前设备并释放席位。用户工程、CSV 和日志不会删除。是否继续？"] = "This deactivates the current device with the licensing service and releases its seat. Projects, CSV files, and logs will not be deleted. Continue?",
        ["十六进制报文必须包含完整的字节，例如 01 03 00 00 00 01。"] = "The hex frame must contain complete bytes, for example 01 03 00 00 00 01.",
        ["原始串口报文可能触发设备动作，请先勾选“允许发送原始报文”。"] = "A raw serial frame may trigger a device action. Enable Allow Raw Frame Transmission first.",
        ["寄存器的地址长度必须为 1..125，且结束地址不能超过 65535。"] = "Register quantity must be 1–125 and the end address cannot exceed 65535.",
        ["导出串口高级模式历史"] = "Export Advanced Serial History", ["当前数据区只读；仅线圈和保持寄存器允许写入。"] = "The current data area is read-only; only coils and holding registers can be written.",
        ["当前设备已没有可用的 Slave ID。"] = "The current device has no available Slave ID.", ["探测地址必须是 0..65535 的协议 0 基地址。"] = "The probe address must be a zero-based protocol address from 0 to 65535.",
        ["线圈或离散输入的地址长度必须为 1..2000，且结束地址不能超过 65535。"] = "Coil or discrete-input quantity must be 1–2000 and the end address cannot exceed 65535.",
        ["请先停止该设备的所有轮询任务再扫描。"] = "Stop all polling tasks on this device before scanning.",
        ["请填写期望接收字节，波特率识别将使用它与实际报文进行比较。"] = "Enter the expected response bytes; baud-rate detection compares them with the actual frame.",
        ["请求报文包含无效的十六进制字符。"] = "The request frame contains invalid hexadecimal characters.",
        ["写入地址必须是 0..65535。"] = "The write address must be from 0 to 65535.",
        ["问题反馈"] = "Send Feedback", ["加入交流群"] = "Join the Community", ["淘宝购买"] = "Buy on Taobao",
        ["当前大版本永久有效"] = "Perpetual for the current major version", ["在线激活服务已配置"] = "Online activation is configured", ["许可证签名公钥已配置"] = "License verification is configured",
        ["尚未配置许可证签名公钥"] = "The license verification key is not configured", ["授权状态正常。"] = "The license is valid.", ["离线许可证已验证并安全保存。"] = "The offline license was verified and stored securely.",
        ["离线激活请求已生成。"] = "The offline activation request was generated.", ["在线激活成功，许可证已安全保存。"] = "Activation succeeded. The license was stored securely.", ["授权状态已刷新。"] = "License status was refreshed.",
        ["此设备已停用，本地授权缓存已清除。"] = "This device was deactivated and its local license cache was cleared.", ["新增寄存器分组"] = "Add Register Group", ["寄存器分组设置"] = "Register Group Settings", ["当前设备设置"] = "Current Device Settings",
        ["当前寄存器组设置"] = "Current Register Group Settings", ["当前设备"] = "Current Device", ["许可证 ID"] = "License ID", ["无法创建默认设备。"] = "Unable to create the default device.",
        ["识别波特率会重复发送原始报文，请先勾选“允许发送原始报文”。"] = "Baud-rate detection sends raw frames repeatedly. Enable Allow Raw Frame Transmission first.",
        ["候选波特率数量必须是 1..32。"] = "Specify between 1 and 32 candidate baud rates.", ["确认次数必须为 1..5。"] = "The confirmation count must be between 1 and 5.",
        ["响应超时必须为 50..60000 ms。"] = "The response timeout must be between 50 and 60000 ms.", ["字节间超时必须为 5..5000 ms。"] = "The inter-byte timeout must be between 5 and 5000 ms.",
        ["请先勾选“允许发送原始报文”。"] = "Enable Allow Raw Frame Transmission first.", ["循环次数必须为 1..10000。"] = "The repeat count must be between 1 and 10000.",
        ["循环间隔必须为 20..3600000 ms。"] = "The repeat interval must be between 20 and 3600000 ms.", ["被动监听前必须选择固定波特率。"] = "Select a fixed baud rate before passive listening.",
        ["模板文件为空。"] = "The template file is empty.", ["当前波特率为自动，请先执行波特率检测并确定实际波特率。"] = "The baud rate is set to Auto. Run baud-rate detection to determine the actual rate first.",
        ["从站范围必须是 1..247。"] = "Slave IDs must be between 1 and 247, with the end ID no lower than the start ID.", ["扫描间隔不能小于 20 ms。"] = "The scan interval must be at least 20 ms.",
        ["串口参数候选组合不能超过 256 个。"] = "Specify no more than 256 serial parameter combinations.", ["地址长度必须是大于 0 的整数。"] = "The address length must be an integer greater than zero.",
        ["设备尚未建立可用连接。"] = "The device does not have a usable connection.", ["必须选择串口。"] = "Select a serial port.", ["波特率无效。"] = "Invalid baud rate.", ["数据位无效。"] = "Invalid data bits.",
        ["校验位或停止位无效。"] = "Invalid parity or stop bits.", ["Slave ID 必须是 1..247。"] = "The Slave ID must be between 1 and 247.", ["Slave ID 必须是 1–247。"] = "The Slave ID must be between 1 and 247.",
        ["数量格式不正确。"] = "Invalid quantity format.", ["设备尚未连接。"] = "The device is not connected.", ["Scale 必须是非零有限数值。"] = "Scale must be a finite, nonzero number.", ["Offset 必须是有限数值。"] = "Offset must be a finite number.",
        ["轮询周期不能小于 50 ms。"] = "The polling interval must be at least 50 ms.", ["轮询队列繁忙，本周期已跳过"] = "The polling queue is busy; this cycle was skipped",
        ["请输入新值。"] = "Enter a new value.", ["多个值需要勾选“连续写入”。"] = "Enable Continuous Write to write multiple values.", ["FC15 最多写入 1968 个线圈。"] = "FC15 supports writing up to 1968 coils.",
        ["FC16 最多写入 123 个寄存器。"] = "FC16 supports writing up to 123 registers.", ["写入范围超过协议地址 65535。"] = "The write range exceeds protocol address 65535.", ["协议地址必须是 0..65535。"] = "The protocol address must be between 0 and 65535.",
        ["原始协议波特率识别完成 · 没有波特率返回匹配的报文"] = "Raw protocol baud-rate detection completed · No baud rate returned a matching frame", ["原始串口请求已取消"] = "Raw serial request canceled",
        ["原始协议波特率识别已取消"] = "Raw protocol baud-rate detection canceled", ["循环发送已停止"] = "Repeated transmission stopped", ["被动监听已停止"] = "Passive listening stopped", ["监视中 · 0 条 · 上限 5000"] = "Monitoring · 0 frames · Limit 5000",
        ["监视中 · 0 条"] = "Monitoring · 0 frames", ["已暂停 · 0 条"] = "Paused · 0 frames", ["尚未配置产品许可证公钥，无法验证激活结果。"] = "The product license verification key is not configured; activation cannot be verified.",
        ["尚未配置在线激活服务。可使用离线许可证，或配置 RENVATEC_LICENSE_SERVER_URL。"] = "Online activation is not configured. Use an offline license or configure RENVATEC_LICENSE_SERVER_URL.",
        ["尚未生成离线验证文件"] = "No offline verification file has been generated", ["本地授权缓存无法读取"] = "Unable to read the local license cache", ["本地授权缓存版本不受支持。"] = "The local license cache version is not supported.",
        ["检测到系统时间回拨。请校准系统时间后刷新授权。"] = "The system clock has moved backward. Correct the system time, then refresh the license.", ["缓存许可证验证失败"] = "Cached license verification failed",
        ["激活码长度必须为 8..256 个字符。"] = "The activation code must contain between 8 and 256 characters.", ["尚未配置在线激活服务。请使用离线激活或配置服务地址。"] = "Online activation is not configured. Use offline activation or configure the service URL.",
        ["当前没有可刷新的许可证。"] = "There is no license to refresh.", ["尚未配置在线激活服务。"] = "Online activation is not configured.", ["激活服务暂时不可用"] = "The activation service is temporarily unavailable",
        ["当前没有可停用的许可证。"] = "There is no license to deactivate.", ["在线服务不可用时不能完成服务器停用；可选择仅清除本机缓存。"] = "Server deactivation requires the online service. You can clear only the local cache instead.",
        ["离线验证文件无法删除"] = "Unable to delete the offline verification file", ["离线许可证文件为空。"] = "The offline license file is empty.", ["不支持的离线许可证版本"] = "Unsupported offline license version",
        ["不支持的许可证信封版本"] = "Unsupported license envelope version", ["离线验证文件为空。"] = "The offline verification file is empty.", ["已从离线验证文件恢复"] = "Restored from the offline verification file",
        ["离线验证文件无效"] = "The offline verification file is invalid", ["离线验证文件已更新"] = "Offline verification file updated", ["程序目录不可写，未生成离线验证文件"] = "The application directory is not writable; the offline verification file was not generated",
        ["许可证信封缺少签名数据。"] = "The license envelope is missing signature data.", ["许可证绑定到另一台设备。"] = "The license is bound to another device.",
        ["许可证尚未生效或系统时间不正确。"] = "The license is not yet valid, or the system time is incorrect.", ["许可证签发时间晚于当前系统时间。"] = "The license issue time is later than the current system time.",
        ["目标目录无效。"] = "Invalid destination directory.",
        ["协议地址（0 基）"] = "Protocol Address (0-based)", ["用户地址（1 基）"] = "User Address (1-based)", ["传统地址"] = "Traditional Address", ["十六进制内容必须包含完整字节。"] = "Hexadecimal content must contain complete bytes.",
        ["内容包含无效十六进制字符。"] = "The content contains invalid hexadecimal characters.", ["混合模式普通字符必须是 ASCII；二进制字节请使用 \\xNN。"] = "Plain characters in mixed mode must be ASCII; use \\xNN for binary bytes.",
        ["转义符后缺少内容。"] = "Missing content after the escape character.", ["\\x 后必须填写两个十六进制字符。"] = "\\x must be followed by two hexadecimal digits.", ["不支持的转义序列"] = "Unsupported escape sequence",
        ["报文不能为空。"] = "The frame cannot be empty.", ["掩码、期望报文和实际报文长度必须一致。"] = "The mask, expected frame, and actual frame must have the same length.",
        ["工程路径缺少目录。"] = "The project path does not specify a directory.", ["批量应用前请选择起始地址。"] = "Choose a start address before applying the parse format in bulk.",
        ["批量解析起始地址必须位于当前读取范围内。"] = "The bulk parse start address must be within the current read range.", ["当前分组已关闭，不能应用解析设置。"] = "This group is closed; its parse settings cannot be changed.",
        ["工程文件及其备份均无效，无法恢复。"] = "The project and its backup are both invalid and cannot be recovered.", ["工程根节点必须是对象。"] = "The project root must be an object.", ["工程配置格式无效。"] = "Invalid project configuration format.",
        ["工程文件为空或不是有效 JSON。"] = "The project file is empty or is not valid JSON.", ["不支持工程版本"] = "Unsupported project version", ["当前支持版本为"] = "Currently supported version:",
        ["设备数量超过限制（256）。"] = "The number of devices exceeds the limit of 256.", ["工程缺少布局数据。"] = "The project is missing layout data.", ["窗口布局尺寸无效。"] = "Invalid window layout dimensions.",
        ["缺少任务集合。"] = "is missing its task collection.", ["数据窗口数量超过限制（2048）。"] = "The number of data windows exceeds the limit of 2048.", ["数据窗口名称无效。"] = "Invalid data window name.",
        ["不支持读取功能码"] = "Unsupported read function code", ["点位配置无效。"] = "Invalid point configuration.", ["点名："] = "Point Name: ", ["地址："] = "Address: ", ["质量："] = "Quality: ", ["更新时间："] = "Updated At: ", ["原始值："] = "Raw Value: ", ["工程值："] = "Engineering Value: ",
        ["请输入有效数值，使用小数点作为小数分隔符。"] = "Enter a valid number using a period as the decimal separator.", ["反向换算结果超出范围。"] = "The reverse-converted value is outside the allowed range.", ["数值超出允许范围。"] = "value is outside the allowed range.",
        ["数据不足：需要"] = "Insufficient data; required registers:", ["点位完整解析 · 请单击上方任意点位"] = "Point analysis · Select a point above", ["UInt16 的反向换算结果必须是整数。"] = "The reverse-converted UInt16 value must be an integer.",
        ["Int16 的反向换算结果必须是整数。"] = "The reverse-converted Int16 value must be an integer.", ["UInt32 的反向换算结果必须是整数。"] = "The reverse-converted UInt32 value must be an integer.",
        ["Int32 的反向换算结果必须是整数。"] = "The reverse-converted Int32 value must be an integer.", ["UInt64 的反向换算结果必须是整数。"] = "The reverse-converted UInt64 value must be an integer.",
        ["Int64 的反向换算结果必须是整数。"] = "The reverse-converted Int64 value must be an integer.", ["连续轮询"] = "Continuous Polling",
        ["试用期间开放全部功能，不限制设备数量；未激活或到期后可查看、保存工程和导出历史数据。"] = "The trial includes all features and unlimited devices. Without a valid license, projects and historical data remain accessible for saving and export.",
        ["7 天试用"] = "7-Day Trial",
        ["授权接口不存在。请检查服务器版本和 Nginx 接口转发配置（试用接口为 /v1/licenses/trial）。"] = "License endpoint not found. Check the server version and Nginx routing (trial endpoint: /v1/licenses/trial).",
        ["导出"] = "Export",
        ["已有有效正式授权，无需领取试用。"] = "A valid full license is already installed. A trial is not needed.",
        ["首次领取或恢复试用需要连接授权服务器。"] = "Starting or restoring a trial requires a connection to the license server.",
        ["服务器未返回有效的试用授权。"] = "The server did not return a valid trial license.",
        ["本机的 7 天试用已结束，清除缓存或重装软件不会重置试用期。请激活正式版。"] = "This computer's 7-day trial has ended. Clearing the cache or reinstalling does not restart it. Please activate a full license.",
        ["7 天全功能试用"] = "7-Day Full-Feature Trial",
        ["欢迎使用 Modbus Studio！可联网领取 7 天全功能试用，或输入激活码激活正式版。"] = "Welcome to Modbus Studio! Go online to start a 7-day full-feature trial, or enter an activation code for a full license.",
        ["开始 / 恢复试用"] = "Start / Restore Trial",
        ["每台电脑仅可试用一次，连续 7 天，开放全部功能，不限制设备数量。"] = "One trial per computer: 7 consecutive days, all features, unlimited devices.",
        ["首次领取或清除缓存后恢复试用需要联网；清除缓存或重装软件不会重置试用期。"] = "Starting or restoring a trial requires an internet connection. Clearing the cache or reinstalling does not restart the trial.",
        ["试用已结束，请激活正式版。"] = "Trial ended. Please activate a full license.",
        ["试用授权已领取或恢复，到期时间以首次领取为准。"] = "Trial started or restored. The original expiry date is unchanged.",
        ["领取或恢复试用需要联网，请检查网络后重试。"] = "Starting or restoring a trial requires an internet connection. Check your connection and try again.",
    }.OrderByDescending(pair => pair.Key.Length).ToArray();
    /// <summary>
    /// Regex templates for validation messages that embed names or numbers and so cannot be exact
    /// keys. Each formatter rebuilds the English sentence from the captured groups. Groups holding
    /// field names or nested messages go back through T, while point names and addresses are
    /// inserted unchanged. The list is tried in order and the first match wins. Example: 点位 P1 与 P2
    /// 在地址 40 冲突。 matches the fourth pattern and becomes "Point P1 conflicts with P2 at address
    /// 40."
    /// </summary>
    private static readonly (string Pattern, Func<Match, string> Format)[] PointValidationPatterns =
    [
        (@"^(.+)：请输入有效十进制数值。$", match => $"{T(match.Groups[1].Value)}: enter a valid decimal number."),
        (@"^(.+)不能关闭，请选择继承或自定义。$", match => $"{T(match.Groups[1].Value)} cannot be disabled; choose inherit or custom."),
        (@"^(.+)自定义值不能为空；不启用时请选择关闭。$", match => $"{T(match.Groups[1].Value)} requires a custom value; choose disabled to turn it off."),
        (@"^点位 (.+) 与 (.+) 在地址 (\d+) 冲突。$", match => $"Point {match.Groups[1]} conflicts with {match.Groups[2]} at address {match.Groups[3]}."),
        (@"^点位 (.+)：地址 (\d+) 需要 (\d+) 个寄存器，超出读取范围。$", match => $"Point {match.Groups[1]} at address {match.Groups[2]} needs {match.Groups[3]} registers, outside the read range."),
        (@"^点位 (.+) 超出协议地址范围。$", match => $"Point {match.Groups[1]} exceeds the protocol address range."),
        (@"^从地址 (\d+) 开始不足 (\d+) 个寄存器，无法组成完整参数。$", match => $"Fewer than {match.Groups[2]} registers remain from address {match.Groups[1]}; a complete point cannot be formed."),
        (@"^点位 (.+)（地址 (\d+)–(\d+)）跨越批量解析边界，请调整起始地址或先修改该点位解析。$", match => $"Point {match.Groups[1]} (addresses {match.Groups[2]}–{match.Groups[3]}) crosses a bulk parse boundary. Adjust the start address or change this point's parse settings first."),
        (@"^点位 (.+)（地址 (\d+)）包含名称、收藏或独立换算／预警设置，批量合并会丢失该配置；请调整起始地址或先处理该点位。$", match => $"Point {match.Groups[1]} (address {match.Groups[2]}) has a name, favorite or individual conversion/alarm settings that would be lost when merged. Adjust the start address or edit this point first."),
        (@"^窗口 (.+)：(.+)$", match => $"Window {match.Groups[1]}: {T(match.Groups[2].Value)}")
    ];
    /// <summary>
    /// One WindowLocalizer per localized window. The weak table keeps a localizer alive only as
    /// long as its window, and it lets Localize be called repeatedly without attaching handlers
    /// twice.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, WindowLocalizer> WindowLocalizers = new();

    /// <summary>
    /// Startup entry: resolves the saved or system language, then applies it.
    /// </summary>
    public static void Initialize() => Initialize(LoadLanguage());

    /// <summary>
    /// Takes the language directly, without reading the settings file, and applies it to both the
    /// manager and the process cultures.
    /// </summary>
    internal static void Initialize(AppLanguage language)
    {
        Current = language;
        // English maps to en-US and anything else to zh-CN. These are the same two names Save
        // writes.
        var culture = CultureInfo.GetCultureInfo(language == AppLanguage.English ? "en-US" : "zh-CN");
        // The DefaultThread values apply to threads that have not set a culture of their own. The
        // two lines below update the calling thread. Format reads CultureInfo.CurrentCulture, so
        // its number formatting follows this choice.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    /// <summary>
    /// Persists the preference only. Current and the cultures stay as they are, so the new language
    /// takes effect the next time Initialize runs. IO and serialization errors are not caught here
    /// and reach the caller.
    /// </summary>
    public static void Save(AppLanguage language)
    {
        // Creates the settings folder on demand; CreateDirectory does nothing when it already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Any language other than English is stored as zh-CN. The file is rewritten in full each
        // time.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Settings(language == AppLanguage.English ? "en-US" : "zh-CN"),
            new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Resolution order: a saved preference starting with en or zh wins, and otherwise the
    /// installed Windows UI language decides. For example, a stored en-GB gives English. A stored
    /// fr-FR, a missing file or unreadable JSON all fall through to the system language.
    /// </summary>
    private static AppLanguage LoadLanguage()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // Deserialize returns null for a JSON null document, which the ?. checks below
                // handle. A Language absent from the JSON arrives as null, and the StartsWith call
                // then throws. The catch turns that, like parse and IO errors, into the fallback.
                var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath));
                // Prefix matching with case ignored accepts any English or Chinese culture name,
                // such as EN-us, en-GB or zh-TW.
                if (settings?.Language.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true)
                    return AppLanguage.English;
                if (settings?.Language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) == true)
                    return AppLanguage.Chinese;
            }
        }
        catch
        {
            // A malformed preference cannot block application startup.
        }

        // Fallback: a Chinese system UI language keeps the Chinese interface, and every other
        // system language gets English.
        return CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.Equals("zh", StringComparison.OrdinalIgnoreCase)
            ? AppLanguage.Chinese
            : AppLanguage.English;
    }

    /// <summary>
    /// Translates one string to English. Nothing is cached, so each call repeats the lookup, and a
    /// string that reaches the last stage is scanned against the whole Phrases table.
    /// </summary>
    public static string T(string text)
    {
        // Fast exit: the input comes back unchanged in Chinese mode, for null or empty text, and
        // for text with no character in the Chinese range. Already-English text is therefore never
        // rewritten.
        if (!IsEnglish || string.IsNullOrEmpty(text) || !ChineseText().IsMatch(text)) return text;
        // A whole-string hit ends translation here, so its wording is never altered by phrase
        // replacement.
        if (Exact.TryGetValue(text, out var translated)) return translated;
        // Template messages carry names and numbers, so they are matched by pattern before falling
        // back to piecewise replacement.
        if (TranslatePointValidation(text) is { } validation) return validation;
        var result = text;
        // Replaces every occurrence of each key, longest keys first, in the text as rewritten so
        // far. Characters covered by no key stay as they are, so the result can mix both
        // languages.
        foreach (var pair in Phrases)
            result = result.Replace(pair.Key, pair.Value, StringComparison.Ordinal);
        return result;
    }

    /// <summary>
    /// Chooses between two caller-supplied templates instead of translating, so arguments are
    /// inserted as given and never pass through T. Formatting uses the culture Initialize set. Both
    /// templates must use placeholders that the arguments can satisfy, since string.Format throws
    /// FormatException for an index with no argument.
    /// </summary>
    public static string Format(string chinese, string english, params object[] arguments)
        => string.Format(CultureInfo.CurrentCulture, IsEnglish ? english : chinese, arguments);

    /// <summary>
    /// Attaches automatic translation to a window. In Chinese mode nothing is attached, so the XAML
    /// text shows as written. Later calls for the same window reuse the first localizer.
    /// </summary>
    public static void Localize(Window window)
    {
        if (!IsEnglish) return;

        // GetValue creates a localizer only when the window has none yet; the static lambda
        // captures nothing.
        WindowLocalizers.GetValue(window, static target => new WindowLocalizer(target));
    }

    /// <summary>
    /// Translates the text-bearing properties of one tree element. The switch takes only the first
    /// matching case, so the order of cases decides what each control gets. Window precedes
    /// ContentControl, so only its Title is handled, never its Content. HeaderedItemsControl
    /// precedes HeaderedContentControl, so menu and tree items get their Header only. In every case
    /// a FrameworkElement's ToolTip is handled after the switch.
    /// </summary>
    private static void TranslateObject(DependencyObject value)
    {
        switch (value)
        {
            case Window window:
                TranslateProperty(window, Window.TitleProperty);
                break;
            // A TextBlock whose Text is bound is handled through that binding, so the wrapping
            // converter translates each new value as it arrives.
            case TextBlock textBlock when BindingOperations.IsDataBound(textBlock, TextBlock.TextProperty):
                TranslateProperty(textBlock, TextBlock.TextProperty);
                break;
            // Unbound TextBlocks are translated run by run through their Inlines. Those whose
            // templated parent is a ContentPresenter without a ContentTemplate or
            // ContentTemplateSelector are skipped here; their text comes from the presenter's
            // content, which the content-control cases translate at its source.
            case TextBlock textBlock when textBlock.TemplatedParent is not ContentPresenter { ContentTemplate: null, ContentTemplateSelector: null }:
                TranslateInlines(textBlock.Inlines);
                break;
            // Covers items such as MenuItem and TreeViewItem. Only the header is translated here,
            // because child items are separate tree elements visited on their own.
            case HeaderedItemsControl itemsControl:
                TranslateProperty(itemsControl, HeaderedItemsControl.HeaderProperty);
                break;
            // Columns are not elements of the visual or logical tree, so their headers are
            // reachable only through the grid. The loop works on a copy of the collection.
            case DataGrid grid:
                foreach (var column in grid.Columns.ToArray())
                    TranslateProperty(column, DataGridColumn.HeaderProperty);
                break;
            // ListBoxItem and its subclasses, such as ComboBoxItem and ListViewItem, are
            // ContentControls whose Content is commonly the data item. This empty case keeps the
            // ContentControl case from rewriting that content. The ToolTip step below still
            // applies.
            case ListBoxItem:
                break;
            // Covers controls such as GroupBox, Expander and TabItem. Both header and content are
            // checked, and each is rewritten only when it is a plain string or a Binding.
            case HeaderedContentControl headered:
                TranslateProperty(headered, HeaderedContentControl.HeaderProperty);
                TranslateProperty(headered, ContentControl.ContentProperty);
                break;
            // Buttons, labels and other content controls. Non-string content such as a panel is
            // ignored by TranslateProperty, and the panel's children are translated as tree
            // elements of their own.
            case ContentControl content:
                TranslateProperty(content, ContentControl.ContentProperty);
                break;
        }

        // A string or bound ToolTip is translated. A ToolTip holding elements is not a string, so
        // it is left as is here.
        if (value is FrameworkElement element)
            TranslateProperty(element, FrameworkElement.ToolTipProperty);
    }

    /// <summary>
    /// Walks an inline collection depth first. Runs are translated, and Spans, which Bold, Italic
    /// and Hyperlink derive from, are descended into; other inline kinds are skipped. A copy of the
    /// collection is iterated.
    /// </summary>
    private static void TranslateInlines(InlineCollection inlines)
    {
        foreach (var inline in inlines.ToArray())
        {
            if (inline is Run run)
            {
                // Each Run is translated alone, so a sentence split across formatted runs is
                // translated in pieces. An Exact hit needs one run to hold the whole key.
                TranslateProperty(run, Run.TextProperty);
            }
            else if (inline is Span span)
            {
                TranslateInlines(span.Inlines);
            }
        }
    }

    /// <summary>
    /// Rewrites one property in place, with three outcomes. A plain Binding is replaced by a
    /// translating copy. Any other binding kind is left alone. An unbound string containing Chinese
    /// is replaced by its translation. Everything else, including non-string values, is ignored.
    /// </summary>
    private static void TranslateProperty(DependencyObject target, DependencyProperty property)
    {
        // Tells bound from unbound values. For a bound property GetValue only returns the
        // binding's current output, which is not used.
        var bindingBase = BindingOperations.GetBindingBase(target, property);
        var value = target.GetValue(property);
        if (bindingBase is Binding binding)
        {
            InstallLocalizedBinding(target, property, binding);
            return;
        }

        // Other BindingBase kinds, such as MultiBinding and PriorityBinding, are not wrapped, so
        // their output is shown as produced.
        if (bindingBase is not null) return;
        // Strings without Chinese characters are skipped, so a property already translated in an
        // earlier pass is not rewritten.
        if (value is not string text || !ChineseText().IsMatch(text)) return;
        // SetValue stores a local value, which takes precedence over style and style-trigger
        // values for this property. If the text read above came from such a source, the
        // translation replaces it from then on.
        target.SetValue(property, T(text));
    }

    /// <summary>
    /// Replaces a one-way binding with an equivalent one whose converter runs T on the result. The
    /// StringFormat, FallbackValue and TargetNullValue strings are translated once, here. Data
    /// values are translated each time the converter runs.
    /// </summary>
    private static void InstallLocalizedBinding(DependencyObject target, DependencyProperty property, Binding source)
    {
        // Already wrapped bindings are skipped, so repeat passes over the same property, such as
        // DataGrid headers on every pass, change nothing. TwoWay and OneWayToSource bindings are
        // skipped too. The replacement is OneWay and its ConvertBack returns DoNothing, so editing
        // through it would stop updating the source.
        if (source.Converter is LocalizedBindingConverter
            || source.Mode is BindingMode.TwoWay or BindingMode.OneWayToSource)
        {
            return;
        }

        // The last path segment names the source property: Device.Name gives Name. A binding with
        // no path gives an empty string, which the table lists.
        var sourcePropertyName = source.Path?.Path?.Split('.').LastOrDefault() ?? "";
        // False means data values pass through untouched while the static strings below may still
        // be translated.
        var translateValue = !UntranslatedProperties.Contains(sourcePropertyName);
        // When the value stays untranslated and there is no StringFormat and no string
        // FallbackValue or TargetNullValue, wrapping would change nothing, so the original binding
        // stays.
        if (!translateValue && source.StringFormat is null
            && source.FallbackValue is not string && source.TargetNullValue is not string)
        {
            return;
        }

        // Only the properties listed here carry over; every other setting of the original binding
        // takes its default on the new one. Mode is forced to OneWay so translated text never
        // flows back to the source. The original converter, parameter and culture are kept and run
        // inside LocalizedBindingConverter before translation.
        var localized = new Binding
        {
            Path = source.Path,
            Mode = BindingMode.OneWay,
            AsyncState = source.AsyncState,
            BindsDirectlyToSource = source.BindsDirectlyToSource,
            Converter = new LocalizedBindingConverter(source.Converter, translateValue),
            ConverterCulture = source.ConverterCulture,
            ConverterParameter = source.ConverterParameter,
            FallbackValue = source.FallbackValue is string fallback ? T(fallback) : source.FallbackValue,
            IsAsync = source.IsAsync,
            StringFormat = source.StringFormat is { } format ? T(format) : null,
            TargetNullValue = source.TargetNullValue is string nullValue ? T(nullValue) : source.TargetNullValue
        };
        // A Binding may name only one of Source, RelativeSource and ElementName, so at most one is
        // copied. With none set, the new binding resolves against the DataContext like the
        // original.
        if (source.Source is not null) localized.Source = source.Source;
        else if (source.RelativeSource is not null) localized.RelativeSource = source.RelativeSource;
        else if (!string.IsNullOrEmpty(source.ElementName)) localized.ElementName = source.ElementName;
        // SetBinding replaces the original binding on the target, and the new binding's converter
        // supplies the translated value.
        BindingOperations.SetBinding(target, property, localized);
    }

    /// <summary>
    /// Tries each point-validation template in order and formats the first match. It returns null
    /// when none matches, which sends T on to phrase replacement.
    /// </summary>
    private static string? TranslatePointValidation(string text)
    {
        foreach (var (pattern, format) in PointValidationPatterns)
        {
            // Every pattern is anchored with ^ and $, so it must cover the whole message. Each
            // match is limited to 100 ms; a longer match throws RegexMatchTimeoutException, which
            // is not caught here.
            var match = Regex.Match(text, pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            if (match.Success)
                return format(match);
        }

        return null;
    }

    /// <summary>
    /// Shape of the settings file: one Language property holding a culture name such as en-US or
    /// zh-CN.
    /// </summary>
    private sealed record Settings(string Language);

    /// <summary>
    /// Wraps a binding's original converter. translateValue is false for sources in
    /// UntranslatedProperties; such bindings are still wrapped when their StringFormat,
    /// FallbackValue or TargetNullValue needed translating.
    /// </summary>
    private sealed class LocalizedBindingConverter(IValueConverter? inner, bool translateValue) : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The original converter runs first with the original parameter and culture, so
            // translation sees the same text the binding displayed before.
            var converted = inner is null
                ? value
                : inner.Convert(value, targetType, parameter, culture);
            // Only string results are translated; numbers, brushes and other objects pass through
            // unchanged. A binding with a StringFormat applies it to this result afterwards.
            return translateValue && converted is string text ? T(text) : converted;
        }

        /// <summary>
        /// The wrapped bindings are OneWay, so no value flows back. DoNothing leaves the source
        /// untouched even if this were called.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>
    /// Keeps one window translated while it is loaded. After a first full pass it re-scans on
    /// layout updates and when context menus or submenus open, so elements created later, such as
    /// template parts, generated rows and menu items, are translated once they appear. Each element
    /// gets TranslateObject once, and only DataGrid column headers are revisited.
    /// </summary>
    private sealed class WindowLocalizer
    {
        private readonly Window _window;
        /// <summary>
        /// Marks elements already passed to TranslateObject. Weak keys let elements removed from
        /// the window be collected instead of being held here; the value object is only a marker.
        /// </summary>
        private readonly ConditionalWeakTable<DependencyObject, object> _translated = new();
        /// <summary>
        /// The queued translation pass, if any. While it is non-null, further requests fold into
        /// it.
        /// </summary>
        private System.Windows.Threading.DispatcherOperation? _pending;
        /// <summary>
        /// True between Loaded and Unloaded. Queued passes and event hooks do nothing while it is
        /// false.
        /// </summary>
        private bool _active;

        public WindowLocalizer(Window window)
        {
            _window = window;
            // Handlers are attached once, in the constructor, and stay for the localizer's
            // lifetime.
            window.Loaded += OnLoaded;
            window.Unloaded += OnUnloaded;
            // handledEventsToo is true so the hook runs even when a control has already handled
            // the event. Opening a context menu or submenu queues a pass, which picks up the menu
            // items present by then.
            window.AddHandler(FrameworkElement.ContextMenuOpeningEvent,
                new System.Windows.Controls.ContextMenuEventHandler((_, _) => QueueTranslation()), true);
            window.AddHandler(MenuItem.SubmenuOpenedEvent,
                new RoutedEventHandler((_, _) => QueueTranslation()), true);
            // A window that is already loaded raises no Loaded event for this attach, so the first
            // pass starts immediately.
            if (window.IsLoaded) Activate();
        }

        /// <summary>
        /// Loaded also fires again after an Unloaded, which restarts re-scanning.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs args) => Activate();

        private void Activate()
        {
            // Repeated calls while active do nothing, so LayoutUpdated is subscribed only once.
            if (_active) return;
            _active = true;
            _window.LayoutUpdated += OnLayoutUpdated;
            // The first pass runs synchronously rather than waiting in the dispatcher queue.
            TranslateTree();
        }

        /// <summary>
        /// Stops re-scanning and drops any queued pass. The _translated marks are kept, so after a
        /// later Loaded, elements already handled are skipped.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs args)
        {
            _active = false;
            _window.LayoutUpdated -= OnLayoutUpdated;
            // Abort removes the queued operation if it has not started. A pass that does run still
            // checks _active, which is already false.
            _pending?.Abort();
            _pending = null;
        }

        /// <summary>
        /// LayoutUpdated is raised after layout passes, which happen often; QueueTranslation folds
        /// them into a single pass.
        /// </summary>
        private void OnLayoutUpdated(object? sender, EventArgs args) => QueueTranslation();

        private void QueueTranslation()
        {
            // At most one pass is queued at a time: requests while inactive or while a pass is
            // pending are dropped.
            if (!_active || _pending is not null) return;
            // Loaded priority runs below data binding and rendering, so pending bindings and
            // generated elements are in place when the pass walks the tree.
            _pending = _window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                // Cleared before the pass so that layout events raised while it runs can queue one
                // follow-up pass.
                _pending = null;
                // The window may have unloaded between queuing and running.
                if (_active) TranslateTree();
            });
        }

        private void TranslateTree()
        {
            // Each pass takes a fresh snapshot, so elements added since the last pass are
            // included.
            foreach (var value in SnapshotTree(_window))
            {
                // New elements are translated and then marked. Text that code later assigns
                // directly to a marked element is not translated again; bound text stays
                // translated through the converter.
                if (!_translated.TryGetValue(value, out _))
                {
                    TranslateObject(value);
                    _translated.Add(value, new object());
                }
                else if (value is DataGrid grid)
                {
                    // Columns are only in the grid's Columns collection and are never snapshotted
                    // or marked themselves. A grid already seen is rechecked on every pass to
                    // catch columns added or re-headed since. Wrapped bindings and headers without
                    // Chinese make this recheck change nothing.
                    foreach (var column in grid.Columns.ToArray())
                        TranslateProperty(column, DataGridColumn.HeaderProperty);
                }
            }
        }

        /// <summary>
        /// Collects every element reachable from the root before any translation, so changes made
        /// while translating cannot disturb the walk. Visual children reach template-generated
        /// parts. Logical children reach content such as Runs and declared menu items whose popups
        /// are closed. Context menus are added separately.
        /// </summary>
        private static List<DependencyObject> SnapshotTree(DependencyObject root)
        {
            var result = new List<DependencyObject>();
            // Tracks visited objects by identity. The same element usually appears in both trees,
            // and the set stops it from being added or expanded twice.
            var seen = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
            // An explicit stack replaces recursion, so tree depth does not consume call-stack
            // frames.
            var pending = new Stack<DependencyObject>();
            pending.Push(root);
            while (pending.TryPop(out var value))
            {
                if (!seen.Add(value)) continue;
                result.Add(value);
                // VisualTreeHelper accepts only Visual and Visual3D objects, so content elements
                // such as Run are expanded through the logical tree alone.
                if (value is Visual or System.Windows.Media.Media3D.Visual3D)
                {
                    for (var index = 0; index < VisualTreeHelper.GetChildrenCount(value); index++)
                        pending.Push(VisualTreeHelper.GetChild(value, index));
                }

                // GetChildren can yield plain data objects and strings, and only DependencyObjects
                // are kept; the children are copied before being pushed.
                foreach (var child in LogicalTreeHelper.GetChildren(value).OfType<DependencyObject>().ToArray())
                    pending.Push(child);
                // An element's ContextMenu is not reached as its visual or logical child. It is
                // pushed explicitly so that the menu and its items are visited.
                if (value is FrameworkElement element && element.ContextMenu is { } contextMenu)
                    pending.Push(contextMenu);
            }
            return result;
        }
    }
}
