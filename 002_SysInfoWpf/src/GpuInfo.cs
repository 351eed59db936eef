/*
 * Holds every known value about one graphics adapter as a bindable object for the UI. Each public
 * property reads a private backing field, and each write goes through Set. Set compares the new
 * value with the current one, stores it, raises PropertyChanged under the property's own name, and
 * then raises it again for any alias listed in AliasMap. Alias properties such as TensorCores or
 * VramType only forward to a primary property, so a write through either name gives the same two
 * notifications. Most values have a companion *Source property that is stored on its own. There is
 * no constructor or cross-field validation, so callers set properties one at a time and can call
 * NotifyAll to refresh every binding at once.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SysInfoWpf;

/// <summary>
/// Единый контейнер данных об одном графическом ускорителе. Храним в одном объекте все сведения
/// (по вкладкам: Основные, GPU, Память, Монитор, Параметры, Драйвер), чтобы UI всегда читал только
/// актуальные данные, а AI-обогащение или последующие опросы безопасно перезаписывали значения по ходу
/// выполнения приложения.
///
/// Каждое изменение свойства (через <see cref="Set{T}"/>) пушит <see cref="PropertyChanged"/> для имени
/// свойства и, если есть, для его алиаса из <see cref="AliasMap"/>.
/// </summary>
public class GpuInfo : INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields for the value properties. Non-nullable numeric and bool fields start at 0 or
    /// false, so for them an unset value looks the same as a real zero. Nullable ones start at
    /// null.
    /// </summary>
    private long _adapterLuid;
    /// <summary>
    /// Each DataSource field starts at its type's default value and changes only when its own
    /// *Source property is written. Writing the paired value never updates it.
    /// </summary>
    private DataSource _adapterLuidSource;
    private DataSource _pciIdStringSource;
    private uint _vendorId;
    private DataSource _vendorIdSource;
    private uint _deviceId;
    private DataSource _deviceIdSource;
    private uint _subSysId;
    private DataSource _subSysIdSource;
    private DataSource _nameSource;
    private DataSource _vendorNameSource;
    /// <summary>
    /// Starts false, so an adapter whose type was never set reads as not dedicated.
    /// </summary>
    private bool _isDedicatedGpu;
    private DataSource _isDedicatedGpuSource;
    private DataSource _codenameSource;
    private DataSource _architectureSource;
    /// <summary>
    /// Nullable so "not known" (null) stays separate from a stored 0, for example ProcessNm = null
    /// versus ProcessNm = 0.
    /// </summary>
    private int? _processNm;
    private DataSource _processNmSource;
    private double? _transistorsMillion;
    private DataSource _transistorsMillionSource;
    private double? _tdpWatts;
    private DataSource _tdpWattsSource;
    private DataSource _shaderUnitNameSource;
    private int? _shadersCount;
    private DataSource _shadersCountSource;
    private int? _cudaCoresCount;
    private DataSource _cudaCoresCountSource;
    private int? _ropsCount;
    private DataSource _ropsCountSource;
    private int? _tmusCount;
    private DataSource _tmusCountSource;
    private double? _fp32Tflops;
    private DataSource _fp32TflopsSource;
    private double? _baseClockMhz;
    private DataSource _baseClockMhzSource;
    private double? _boostClockMhz;
    private DataSource _boostClockMhzSource;
    private DataSource _memoryTypeSource;
    private int? _busWidthBits;
    private DataSource _busWidthBitsSource;
    private double? _bandwidthGbps;
    private DataSource _bandwidthGbpsSource;
    /// <summary>
    /// Memory sizes are raw byte counts in ulong. Nothing here relates used, reserved and total
    /// amounts to each other.
    /// </summary>
    private ulong _dedicatedMemoryTotalBytes;
    private DataSource _dedicatedMemoryTotalBytesSource;
    /// <summary>
    /// A plain double with no range check. Any value, including one above 100 or below 0, is stored
    /// as given.
    /// </summary>
    private double _gpuLoadPercentage;
    private DataSource _gpuLoadPercentageSource;
    private ulong _dedicatedMemoryUsedBytes;
    private DataSource _dedicatedMemoryUsedBytesSource;
    private ulong _sharedMemoryUsedBytes;
    private DataSource _sharedMemoryUsedBytesSource;
    private double? _gpuTemperatureC;
    private DataSource _gpuTemperatureCSource;
    /// <summary>
    /// Bookkeeping flags with no Source pair. They change only when a caller sets them and are not
    /// derived from the temperature value.
    /// </summary>
    private bool _isTemperatureEstimated;
    private bool _temperatureProbeDone;
    private double? _hotspotTemperatureC;
    private DataSource _hotspotTemperatureCSource;
    private double? _graphicsClockMhz;
    private DataSource _graphicsClockMhzSource;
    private double? _memoryClockMhz;
    private DataSource _memoryClockMhzSource;
    private double? _currentPowerWatts;
    private DataSource _currentPowerWattsSource;
    private double? _powerManagementLimitWatts;
    private DataSource _powerManagementLimitWattsSource;
    private DataSource _powerStateDescriptionSource;
    private DataSource _pcieLinkCurrentSource;
    private DataSource _pcieLinkMaxSource;
    private DataSource _cudaComputeCapabilitySource;
    private int? _rayTracingCoresCount;
    private DataSource _rayTracingCoresCountSource;
    private int? _tensorCoresCount;
    private DataSource _tensorCoresCountSource;
    private int? _tensorCoreGen;
    private DataSource _tensorCoreGenSource;
    private double? _estimatedInt8DenseTops;
    private DataSource _estimatedInt8DenseTopsSource;
    private DataSource _directMlStatusSource;
    private DataSource _driverVersionSource;
    private DateTime? _driverDate;
    private DataSource _driverDateSource;
    private DataSource _driverProviderSource;
    private DataSource _directXVersionSource;
    private DataSource _directXFeatureLevelSource;
    private DataSource _videoCodecsSupportedSource;
    private DataSource _wddmVersionSource;
    private DataSource _videoEngineNameSource;
    private ulong _sharedMemoryTotalBytes;
    private DataSource _sharedMemoryTotalBytesSource;
    private ulong _dedicatedReservedBytes;
    private DataSource _dedicatedReservedBytesSource;
    private bool _directMlAvailable;
    private DataSource _directMlAvailableSource;
    /// <summary>
    /// SoC flags are stored without a Source pair and without any link to IsDedicatedGpu.
    /// </summary>
    private bool _isSocShared;
    private bool _isPowerSocPackage;
    private DataSource _clockRangeTextSource;
    private DataSource _powerRangeTextSource;
    /// <summary>
    /// Missing-driver and AI-lookup flags are plain booleans. Their labels and lookup strings are
    /// separate fields that a caller must set as well.
    /// </summary>
    private bool _isDriverMissing;
    private bool _needsAiLookup;
    private DataSource _chipDieSource;
    private DataSource _hasEccSupportSource;
    private DataSource _tgpRangeSource;
    private DataSource _pcieInterfaceSource;
    private DataSource _aiPerformanceTopsSource;
    private DataSource _displayOutputsSource;
    private DataSource _vulkanVersionSource;
    private DataSource _isvCertifiedSource;
    /// <summary>
    /// Starts at 0 and accepts any int. SpecTierLabel is a separate string that is not derived from
    /// this number.
    /// </summary>
    private int _specMatchTier;
    private bool _isReferenceNominal;
    private bool _isWorkstationGpu;
    private DataSource _processNodeTextSource;
    private int? _rtCoreGen;
    private DataSource _rtCoreGenSource;
    private DataSource _openGlVersionSource;
    private DataSource _openClVersionSource;
    private DataSource _directXApiLevelSource;
    private DataSource _aiFrameworksSource;
    private bool _isPowerSaving;
    /// <summary>
    /// String fields start as string.Empty, so getters return a non-null string before any write.
    /// </summary>
    private string _pciIdString = string.Empty;
    private string _name = string.Empty;
    private string _vendorName = string.Empty;
    private string _codename = string.Empty;
    private string _architecture = string.Empty;
    private string _shaderUnitName = string.Empty;
    private string _memoryType = string.Empty;
    /// <summary>
    /// ThrottleText's setter replaces null with "", so an empty string is the only "no throttling"
    /// value this field can hold.
    /// </summary>
    private string _throttleText = "";
    private string _powerStateDescription = string.Empty;
    private string _pcieLinkCurrent = string.Empty;
    private string _pcieLinkMax = string.Empty;
    private string _cudaComputeCapability = string.Empty;
    private string _directMlStatus = string.Empty;
    private string _driverVersion = string.Empty;
    private string _driverProvider = string.Empty;
    private string _directXVersion = string.Empty;
    private string _directXFeatureLevel = string.Empty;
    private string _videoCodecsSupported = string.Empty;
    private string _wddmVersion = string.Empty;
    private string _videoEngineName = string.Empty;
    private string _clockRangeText = string.Empty;
    private string _powerRangeText = string.Empty;
    /// <summary>
    /// StatusText's setter also turns null into empty. Most other string setters store a null as
    /// given.
    /// </summary>
    private string _driverMissingLabel = string.Empty;
    private string _statusText = string.Empty;
    private string _pnpInstanceId = string.Empty;
    private string _pnpCaption = string.Empty;
    private string _aiPciId = string.Empty;
    private string _googleSearchUrl = string.Empty;
    private string _geminiPrompt = string.Empty;
    private string _chipDie = string.Empty;
    private string _hasEccSupport = string.Empty;
    private string _tgpRange = string.Empty;
    private string _pcieInterface = string.Empty;
    private string _aiPerformanceTops = string.Empty;
    private string _displayOutputs = string.Empty;
    private string _vulkanVersion = string.Empty;
    private string _isvCertified = string.Empty;
    private string _specTierLabel = string.Empty;
    private string _processNodeText = string.Empty;
    private string _shaderUnitLabel = string.Empty;
    private string _openGlVersion = string.Empty;
    private string _openClVersion = string.Empty;
    private string _directXApiLevel = string.Empty;
    private string _aiFrameworks = string.Empty;
    private string _powerSavingLabel = string.Empty;
    /// <summary>
    /// Raised synchronously on the thread that runs the setter, after the backing field already
    /// holds the new value. There is no locking in this class.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Принудительно уведомляет привязку UI обо всех изменениях свойств (полное обновление представления).
    /// </summary>
    public void NotifyAll()
    {
        // An empty property name in PropertyChangedEventArgs tells listeners that all properties
        // may have changed, so every binding re-reads. This reaches aliases and Source properties
        // that per-property events do not cover.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// Обёртка над записью поля: присваивает новое значение, пушит <see cref="PropertyChanged"/> для
    /// <paramref name="name"/> и для алиаса (если есть) только при фактическом изменении.
    /// Возвращает false, если значение совпало с текущим.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // EqualityComparer<T>.Default handles each field type. Strings compare ordinally and
        // case-sensitively, nullables compare null as equal to null, and doubles treat NaN as
        // equal to NaN. Writing NaN twice therefore raises only one event. DateTime compares ticks
        // only, so a value differing only in Kind counts as unchanged.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        // The field is stored before any event fires, so handlers that read the property back see
        // the new value.
        field = value;
        // name comes from CallerMemberName, which is the name of the property whose setter called
        // Set. An alias setter forwards to the primary property, so name is always the primary
        // name there.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // Fires after the primary event. For example, writing BusWidthBits = 256 raises
        // "BusWidthBits" first and then "MemoryBusWidth".
        RaiseAliasChanged(name);
        // None of the setters in this class use the result. A caller that needs to know whether
        // anything changed has to call Set directly.
        return true;
    }

    /// <summary>
    /// Дополнительно пушит алиас для уже известного первичного ключа (плоский словарь, без рекурсии).
    /// </summary>
    private void RaiseAliasChanged(string? sourceName)
    {
        // The null check matters because Dictionary.TryGetValue throws on a null key. Lookup is
        // one step only: alias names are never keys, so nothing can chain or loop.
        if (sourceName != null && AliasMap.TryGetValue(sourceName, out var alias))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(alias));
    }

    /// <summary>
    /// Первичное имя свойства → алиас для UI.
    /// </summary>
    private static readonly Dictionary<string, string> AliasMap = new()
    {
        { nameof(TensorCoresCount), nameof(TensorCores) },
        { nameof(RayTracingCoresCount), nameof(RtCores) },
        { nameof(TmusCount), nameof(Tmus) },
        { nameof(RopsCount), nameof(Rops) },
        { nameof(BaseClockMhz), nameof(BaseClock) },
        { nameof(BoostClockMhz), nameof(BoostClock) },
        { nameof(MemoryType), nameof(VramType) },
        { nameof(BusWidthBits), nameof(MemoryBusWidth) },
        { nameof(VideoCodecsSupported), nameof(VideoCodecs) },
    };

    /// <summary>
    /// A repeated write of the same LUID raises no event, so listeners see only writes that
    /// actually change it.
    /// </summary>
    public long AdapterLuid { get => _adapterLuid; set => Set(ref _adapterLuid, value); }
    /// <summary>
    /// A value and its Source are two separate writes. If both change, PropertyChanged fires for
    /// each, in the order the caller writes them.
    /// </summary>
    public DataSource AdapterLuidSource { get => _adapterLuidSource; set => Set(ref _adapterLuidSource, value); }

    /// <summary>
    /// The text form of the PCI ID is kept apart from the numeric VendorId, DeviceId and SubSysId.
    /// Nothing here parses one into the others or keeps them in sync.
    /// </summary>
    public string PciIdString { get => _pciIdString; set => Set(ref _pciIdString, value); }
    public DataSource PciIdStringSource { get => _pciIdStringSource; set => Set(ref _pciIdStringSource, value); }

    /// <summary>
    /// uint, starting at 0 until a caller sets it.
    /// </summary>
    public uint VendorId { get => _vendorId; set => Set(ref _vendorId, value); }
    public DataSource VendorIdSource { get => _vendorIdSource; set => Set(ref _vendorIdSource, value); }

    public uint DeviceId { get => _deviceId; set => Set(ref _deviceId, value); }
    public DataSource DeviceIdSource { get => _deviceIdSource; set => Set(ref _deviceIdSource, value); }

    public uint SubSysId { get => _subSysId; set => Set(ref _subSysId, value); }
    public DataSource SubSysIdSource { get => _subSysIdSource; set => Set(ref _subSysIdSource, value); }

    /// <summary>
    /// Name has no null coercion. A null write is stored, and later getters return null.
    /// </summary>
    public string Name { get => _name; set => Set(ref _name, value); }
    public DataSource NameSource { get => _nameSource; set => Set(ref _nameSource, value); }

    public string VendorName { get => _vendorName; set => Set(ref _vendorName, value); }
    public DataSource VendorNameSource { get => _vendorNameSource; set => Set(ref _vendorNameSource, value); }

    // true — дискретная видеокарта, false — интегрированная графика
    public bool IsDedicatedGpu { get => _isDedicatedGpu; set => Set(ref _isDedicatedGpu, value); }
    /// <summary>
    /// Both the flag and its source start at their default values until a caller sets them.
    /// </summary>
    public DataSource IsDedicatedGpuSource { get => _isDedicatedGpuSource; set => Set(ref _isDedicatedGpuSource, value); }

    // Кодовое имя поколения/архитектуры чипа (например "Ampere", "Blackwell", "RDNA 4")
    public string Codename { get => _codename; set => Set(ref _codename, value); }
    public DataSource CodenameSource { get => _codenameSource; set => Set(ref _codenameSource, value); }

    // Полное имя микроархитектуры
    public string Architecture { get => _architecture; set => Set(ref _architecture, value); }
    public DataSource ArchitectureSource { get => _architectureSource; set => Set(ref _architectureSource, value); }

    // Техпроцесс производства (нм)
    public int? ProcessNm { get => _processNm; set => Set(ref _processNm, value); }
    /// <summary>
    /// ProcessNm is numeric, while ProcessNodeText holds a separate free-form string. Setting one
    /// does not update the other.
    /// </summary>
    public DataSource ProcessNmSource { get => _processNmSource; set => Set(ref _processNmSource, value); }

    // Количество транзисторов (миллионы)
    public double? TransistorsMillion { get => _transistorsMillion; set => Set(ref _transistorsMillion, value); }
    public DataSource TransistorsMillionSource { get => _transistorsMillionSource; set => Set(ref _transistorsMillionSource, value); }

    // Максимальное энергопотребление (TDP) в Ваттах
    public double? TdpWatts { get => _tdpWatts; set => Set(ref _tdpWatts, value); }
    public DataSource TdpWattsSource { get => _tdpWattsSource; set => Set(ref _tdpWattsSource, value); }

    // Название типа ядер (например "CUDA Cores", "Xe Cores", "Stream Processors", "Shaders")
    public string ShaderUnitName { get => _shaderUnitName; set => Set(ref _shaderUnitName, value); }
    public DataSource ShaderUnitNameSource { get => _shaderUnitNameSource; set => Set(ref _shaderUnitNameSource, value); }

    // Количество шейдерных ядер
    public int? ShadersCount { get => _shadersCount; set => Set(ref _shadersCount, value); }
    /// <summary>
    /// ShadersCount and CudaCoresCount are independent. Neither is derived from the other or from
    /// ShaderUnitName.
    /// </summary>
    public DataSource ShadersCountSource { get => _shadersCountSource; set => Set(ref _shadersCountSource, value); }

    // Количество потоковых ядер (CUDA Cores специфично для NVIDIA)
    public int? CudaCoresCount { get => _cudaCoresCount; set => Set(ref _cudaCoresCount, value); }
    /// <summary>
    /// Like the other nullable counts, null means not set and 0 is a stored value.
    /// </summary>
    public DataSource CudaCoresCountSource { get => _cudaCoresCountSource; set => Set(ref _cudaCoresCountSource, value); }

    // Количество блоков растровых операций ROPs
    public int? RopsCount { get => _ropsCount; set => Set(ref _ropsCount, value); }
    /// <summary>
    /// RopsCount is in AliasMap, so every change also raises "Rops" for bindings that use the alias
    /// name.
    /// </summary>
    public DataSource RopsCountSource { get => _ropsCountSource; set => Set(ref _ropsCountSource, value); }

    // Количество текстурных блоков TMUs
    public int? TmusCount { get => _tmusCount; set => Set(ref _tmusCount, value); }
    /// <summary>
    /// TmusCount is in AliasMap too, so every change also raises "Tmus".
    /// </summary>
    public DataSource TmusCountSource { get => _tmusCountSource; set => Set(ref _tmusCountSource, value); }

    // Вычислительная мощность FP32 в TFLOPs
    public double? Fp32Tflops { get => _fp32Tflops; set => Set(ref _fp32Tflops, value); }
    /// <summary>
    /// Stored as given. It is not computed from shader count or clock speeds anywhere in this
    /// class.
    /// </summary>
    public DataSource Fp32TflopsSource { get => _fp32TflopsSource; set => Set(ref _fp32TflopsSource, value); }

    // Базовая частота ядра в МГц
    public double? BaseClockMhz { get => _baseClockMhz; set => Set(ref _baseClockMhz, value); }
    /// <summary>
    /// BaseClockMhz changes also raise "BaseClock" through AliasMap.
    /// </summary>
    public DataSource BaseClockMhzSource { get => _baseClockMhzSource; set => Set(ref _baseClockMhzSource, value); }

    // Частота разгона (Boost Clock) в МГц
    public double? BoostClockMhz { get => _boostClockMhz; set => Set(ref _boostClockMhz, value); }
    /// <summary>
    /// BoostClockMhz changes also raise "BoostClock". Nothing checks that boost is at least base.
    /// </summary>
    public DataSource BoostClockMhzSource { get => _boostClockMhzSource; set => Set(ref _boostClockMhzSource, value); }

    // Тип памяти видеокарты (например "GDDR6X", "HBM3")
    public string? MemoryType { get => _memoryType; set => Set(ref _memoryType, value); }
    /// <summary>
    /// MemoryType is declared string? over a field that starts empty. A null write is stored, and
    /// changes also raise "VramType".
    /// </summary>
    public DataSource MemoryTypeSource { get => _memoryTypeSource; set => Set(ref _memoryTypeSource, value); }

    // Разрядность шины памяти в битах
    public int? BusWidthBits { get => _busWidthBits; set => Set(ref _busWidthBits, value); }
    /// <summary>
    /// BusWidthBits changes also raise "MemoryBusWidth".
    /// </summary>
    public DataSource BusWidthBitsSource { get => _busWidthBitsSource; set => Set(ref _busWidthBitsSource, value); }

    // Пропускная способность памяти в ГБ/с
    public double? BandwidthGbps { get => _bandwidthGbps; set => Set(ref _bandwidthGbps, value); }
    /// <summary>
    /// Bandwidth is stored, not calculated from bus width and memory clock.
    /// </summary>
    public DataSource BandwidthGbpsSource { get => _bandwidthGbpsSource; set => Set(ref _bandwidthGbpsSource, value); }

    /// <summary>
    /// Stays 0 until set. A reader cannot tell an unset total from a reported zero by the value
    /// alone.
    /// </summary>
    public ulong DedicatedMemoryTotalBytes { get => _dedicatedMemoryTotalBytes; set => Set(ref _dedicatedMemoryTotalBytes, value); }
    /// <summary>
    /// Source for the dedicated memory total, changed only by its own setter.
    /// </summary>
    public DataSource DedicatedMemoryTotalBytesSource { get => _dedicatedMemoryTotalBytesSource; set => Set(ref _dedicatedMemoryTotalBytesSource, value); }

    // Текущая загрузка GPU в %
    public double GpuLoadPercentage { get => _gpuLoadPercentage; set => Set(ref _gpuLoadPercentage, value); }
    /// <summary>
    /// Polling code that writes the same load value again raises nothing, so only real changes
    /// reach the UI.
    /// </summary>
    public DataSource GpuLoadPercentageSource { get => _gpuLoadPercentageSource; set => Set(ref _gpuLoadPercentageSource, value); }

    // Текущее использование выделенной видеопамяти (байты)
    public ulong DedicatedMemoryUsedBytes { get => _dedicatedMemoryUsedBytes; set => Set(ref _dedicatedMemoryUsedBytes, value); }
    /// <summary>
    /// Used bytes are stored as given and are never compared against DedicatedMemoryTotalBytes.
    /// </summary>
    public DataSource DedicatedMemoryUsedBytesSource { get => _dedicatedMemoryUsedBytesSource; set => Set(ref _dedicatedMemoryUsedBytesSource, value); }

    // Текущее использование системной (разделяемой) памяти GPU (байты)
    public ulong SharedMemoryUsedBytes { get => _sharedMemoryUsedBytes; set => Set(ref _sharedMemoryUsedBytes, value); }
    /// <summary>
    /// Shared usage is kept apart from SharedMemoryTotalBytes, and nothing checks that used stays
    /// within total.
    /// </summary>
    public DataSource SharedMemoryUsedBytesSource { get => _sharedMemoryUsedBytesSource; set => Set(ref _sharedMemoryUsedBytesSource, value); }

    // Температура чипа GPU (Edge) в цельсиях
    public double? GpuTemperatureC { get => _gpuTemperatureC; set => Set(ref _gpuTemperatureC, value); }
    /// <summary>
    /// IsTemperatureEstimated and TemperatureProbeDone follow below with no Source pair. A caller
    /// updating the temperature sets them separately.
    /// </summary>
    public DataSource GpuTemperatureCSource { get => _gpuTemperatureCSource; set => Set(ref _gpuTemperatureCSource, value); }

    // true, когда GpuTemperatureC — оценочное, а не измеренное значение
    public bool IsTemperatureEstimated { get => _isTemperatureEstimated; set => Set(ref _isTemperatureEstimated, value); }

    // true после первой полной проверки температуры
    public bool TemperatureProbeDone { get => _temperatureProbeDone; set => Set(ref _temperatureProbeDone, value); }

    // Температура горячей точки GPU (Hot Spot / Junction) в цельсиях
    public double? HotspotTemperatureC { get => _hotspotTemperatureC; set => Set(ref _hotspotTemperatureC, value); }
    /// <summary>
    /// Hotspot and edge temperatures are independent nullable values, so either can be known while
    /// the other stays null.
    /// </summary>
    public DataSource HotspotTemperatureCSource { get => _hotspotTemperatureCSource; set => Set(ref _hotspotTemperatureCSource, value); }

    // Текущая частота графического ядра в МГц
    public double? GraphicsClockMhz { get => _graphicsClockMhz; set => Set(ref _graphicsClockMhz, value); }
    /// <summary>
    /// Live clock value, separate from BaseClockMhz and BoostClockMhz and from the ClockRangeText
    /// summary.
    /// </summary>
    public DataSource GraphicsClockMhzSource { get => _graphicsClockMhzSource; set => Set(ref _graphicsClockMhzSource, value); }

    // Текущая частота видеопамяти в МГц
    public double? MemoryClockMhz { get => _memoryClockMhz; set => Set(ref _memoryClockMhz, value); }
    /// <summary>
    /// Source of the live memory clock reading.
    /// </summary>
    public DataSource MemoryClockMhzSource { get => _memoryClockMhzSource; set => Set(ref _memoryClockMhzSource, value); }

    // Причины троттлинга GPU: температура/мощность/стоп. Пустая строка = троттлинга нет.
    public string ThrottleText { get => _throttleText; set => Set(ref _throttleText, value ?? ""); }

    // Текущее энергопотребление GPU в Ваттах
    public double? CurrentPowerWatts { get => _currentPowerWatts; set => Set(ref _currentPowerWatts, value); }
    /// <summary>
    /// Live power draw, kept apart from TdpWatts, PowerManagementLimitWatts, TgpRange and
    /// PowerRangeText. None of these is derived from another here.
    /// </summary>
    public DataSource CurrentPowerWattsSource { get => _currentPowerWattsSource; set => Set(ref _currentPowerWattsSource, value); }

    // Лимит энергопотребления (TGP) в Ваттах
    public double? PowerManagementLimitWatts { get => _powerManagementLimitWatts; set => Set(ref _powerManagementLimitWatts, value); }
    /// <summary>
    /// Limit stored as given. Nothing compares it with CurrentPowerWatts.
    /// </summary>
    public DataSource PowerManagementLimitWattsSource { get => _powerManagementLimitWattsSource; set => Set(ref _powerManagementLimitWattsSource, value); }

    // Текущее состояние энергопотребления (P-State)
    public string PowerStateDescription { get => _powerStateDescription; set => Set(ref _powerStateDescription, value); }
    /// <summary>
    /// The P-state text is stored verbatim.
    /// </summary>
    public DataSource PowerStateDescriptionSource { get => _powerStateDescriptionSource; set => Set(ref _powerStateDescriptionSource, value); }

    // Ширина и скорость/поколение PCI Express шины (Current, например "x16 @ 4.0" / "x16 @ 3.0")
    public string PcieLinkCurrent { get => _pcieLinkCurrent; set => Set(ref _pcieLinkCurrent, value); }
    /// <summary>
    /// Current link width and speed as preformatted text. Nothing here parses it.
    /// </summary>
    public DataSource PcieLinkCurrentSource { get => _pcieLinkCurrentSource; set => Set(ref _pcieLinkCurrentSource, value); }

    /// <summary>
    /// PcieLinkMax and PcieLinkCurrent are set separately, and nothing checks that current does not
    /// exceed max.
    /// </summary>
    public string PcieLinkMax { get => _pcieLinkMax; set => Set(ref _pcieLinkMax, value); }
    /// <summary>
    /// Source for the maximum PCIe link text.
    /// </summary>
    public DataSource PcieLinkMaxSource { get => _pcieLinkMaxSource; set => Set(ref _pcieLinkMaxSource, value); }

    // Compute Capability (для NVIDIA, например "8.9")
    public string CudaComputeCapability { get => _cudaComputeCapability; set => Set(ref _cudaComputeCapability, value); }
    /// <summary>
    /// Stored as a string, so a version like "8.9" is never parsed into numbers.
    /// </summary>
    public DataSource CudaComputeCapabilitySource { get => _cudaComputeCapabilitySource; set => Set(ref _cudaComputeCapabilitySource, value); }

    // Количество RT-ядер
    public int? RayTracingCoresCount { get => _rayTracingCoresCount; set => Set(ref _rayTracingCoresCount, value); }
    /// <summary>
    /// RayTracingCoresCount changes also raise "RtCores" through AliasMap.
    /// </summary>
    public DataSource RayTracingCoresCountSource { get => _rayTracingCoresCountSource; set => Set(ref _rayTracingCoresCountSource, value); }

    // Количество Tensor-ядер (для NVIDIA)
    public int? TensorCoresCount { get => _tensorCoresCount; set => Set(ref _tensorCoresCount, value); }
    /// <summary>
    /// TensorCoresCount changes also raise "TensorCores" through AliasMap.
    /// </summary>
    public DataSource TensorCoresCountSource { get => _tensorCoresCountSource; set => Set(ref _tensorCoresCountSource, value); }

    // Поколение Tensor Cores (4, 5, ...)
    public int? TensorCoreGen { get => _tensorCoreGen; set => Set(ref _tensorCoreGen, value); }
    /// <summary>
    /// Generation number kept apart from the core count. Neither sets the other.
    /// </summary>
    public DataSource TensorCoreGenSource { get => _tensorCoreGenSource; set => Set(ref _tensorCoreGenSource, value); }

    // Оценка производительности ИИ INT8 Dense (TOPS)
    public double? EstimatedInt8DenseTops { get => _estimatedInt8DenseTops; set => Set(ref _estimatedInt8DenseTops, value); }
    /// <summary>
    /// Numeric estimate kept apart from the AiPerformanceTops string. Writing one leaves the other
    /// unchanged.
    /// </summary>
    public DataSource EstimatedInt8DenseTopsSource { get => _estimatedInt8DenseTopsSource; set => Set(ref _estimatedInt8DenseTopsSource, value); }

    // Статус DirectML (Microsoft ML API)
    public string DirectMlStatus { get => _directMlStatus; set => Set(ref _directMlStatus, value); }
    /// <summary>
    /// The DirectMlStatus text and the DirectMlAvailable flag are separate properties that callers
    /// update independently.
    /// </summary>
    public DataSource DirectMlStatusSource { get => _directMlStatusSource; set => Set(ref _directMlStatusSource, value); }

    // Версия драйвера видеокарты
    public string DriverVersion { get => _driverVersion; set => Set(ref _driverVersion, value); }
    /// <summary>
    /// Driver version as text, compared ordinally when deciding whether it changed.
    /// </summary>
    public DataSource DriverVersionSource { get => _driverVersionSource; set => Set(ref _driverVersionSource, value); }

    // Дата драйвера
    public DateTime? DriverDate { get => _driverDate; set => Set(ref _driverDate, value); }
    /// <summary>
    /// Nullable, so an unknown date stays null. Only the ticks take part in change detection.
    /// </summary>
    public DataSource DriverDateSource { get => _driverDateSource; set => Set(ref _driverDateSource, value); }

    // Производитель драйвера (например "Advanced Micro Devices, Inc.")
    public string DriverProvider { get => _driverProvider; set => Set(ref _driverProvider, value); }
    /// <summary>
    /// Driver provider text and its source, each set on its own.
    /// </summary>
    public DataSource DriverProviderSource { get => _driverProviderSource; set => Set(ref _driverProviderSource, value); }

    // Режим работы DirectX (например "DXGI 1.6 | WDDM 3.1 (Windows 10/11)")
    public string DirectXVersion { get => _directXVersion; set => Set(ref _directXVersion, value); }
    /// <summary>
    /// DirectXVersion, DirectXFeatureLevel and DirectXApiLevel are three independent strings.
    /// </summary>
    public DataSource DirectXVersionSource { get => _directXVersionSource; set => Set(ref _directXVersionSource, value); }

    // Уровень особенностей DirectX (Feature Level) — максимальный поддерживаемый уровень
    public string DirectXFeatureLevel { get => _directXFeatureLevel; set => Set(ref _directXFeatureLevel, value); }
    /// <summary>
    /// Source for the feature level text.
    /// </summary>
    public DataSource DirectXFeatureLevelSource { get => _directXFeatureLevelSource; set => Set(ref _directXFeatureLevelSource, value); }

    // Поддержка декодирования видео (AVC/H.264, HEVC/H.265, AV1, VP9)
    public string VideoCodecsSupported { get => _videoCodecsSupported; set => Set(ref _videoCodecsSupported, value); }
    /// <summary>
    /// VideoCodecsSupported changes also raise "VideoCodecs" through AliasMap.
    /// </summary>
    public DataSource VideoCodecsSupportedSource { get => _videoCodecsSupportedSource; set => Set(ref _videoCodecsSupportedSource, value); }

    // Версия драйверной модели WDDM (Windows Display Driver Model)
    public string WddmVersion { get => _wddmVersion; set => Set(ref _wddmVersion, value); }
    /// <summary>
    /// WDDM version text, separate from the text stored in DirectXVersion.
    /// </summary>
    public DataSource WddmVersionSource { get => _wddmVersionSource; set => Set(ref _wddmVersionSource, value); }

    /// <summary>
    /// Stored text with no companion comment or derived value.
    /// </summary>
    public string VideoEngineName { get => _videoEngineName; set => Set(ref _videoEngineName, value); }
    /// <summary>
    /// Source for the video engine name.
    /// </summary>
    public DataSource VideoEngineNameSource { get => _videoEngineNameSource; set => Set(ref _videoEngineNameSource, value); }

    // Общий объём доступной разделяемой памяти (Shared Memory)
    public ulong SharedMemoryTotalBytes { get => _sharedMemoryTotalBytes; set => Set(ref _sharedMemoryTotalBytes, value); }
    /// <summary>
    /// Starts at 0 until set, just like the other byte totals.
    /// </summary>
    public DataSource SharedMemoryTotalBytesSource { get => _sharedMemoryTotalBytesSource; set => Set(ref _sharedMemoryTotalBytesSource, value); }

    // Зарезервированная видеопамять GPU (байты)
    public ulong DedicatedReservedBytes { get => _dedicatedReservedBytes; set => Set(ref _dedicatedReservedBytes, value); }
    /// <summary>
    /// Reserved bytes are stored on their own and are not subtracted from any total here.
    /// </summary>
    public DataSource DedicatedReservedBytesSource { get => _dedicatedReservedBytesSource; set => Set(ref _dedicatedReservedBytesSource, value); }

    // Доступность DirectML
    public bool DirectMlAvailable      { get => _directMlAvailable;      set => Set(ref _directMlAvailable,      value); }
    /// <summary>
    /// Starts false, so an adapter never probed reads as unavailable.
    /// </summary>
    public DataSource DirectMlAvailableSource { get => _directMlAvailableSource; set => Set(ref _directMlAvailableSource, value); }

    /// <summary>
    /// Plain flags with no Source pair. They start false and change only on explicit writes.
    /// </summary>
    public bool IsSocShared       { get => _isSocShared;       set => Set(ref _isSocShared,       value); }
    /// <summary>
    /// The package flag is independent of IsSocShared.
    /// </summary>
    public bool IsPowerSocPackage { get => _isPowerSocPackage; set => Set(ref _isPowerSocPackage, value); }

    // Диапазон тактовой частоты GPU как человекочитаемый текст
    public string ClockRangeText      { get => _clockRangeText;      set => Set(ref _clockRangeText,      value); }
    /// <summary>
    /// Free-form summary text. It is not built from the numeric clock properties here.
    /// </summary>
    public DataSource ClockRangeTextSource { get => _clockRangeTextSource; set => Set(ref _clockRangeTextSource, value); }

    // Диапазон энергопотребления GPU как человекочитаемый текст
    public string PowerRangeText      { get => _powerRangeText;      set => Set(ref _powerRangeText,      value); }
    /// <summary>
    /// Power range summary text, also set independently of the numeric power values.
    /// </summary>
    public DataSource PowerRangeTextSource { get => _powerRangeTextSource; set => Set(ref _powerRangeTextSource, value); }

    /// <summary>
    /// IsDriverMissing and DriverMissingLabel are set separately. Nothing clears the label when the
    /// flag goes false.
    /// </summary>
    public bool   IsDriverMissing       { get => _isDriverMissing;       set => Set(ref _isDriverMissing,       value); }
    /// <summary>
    /// Label stored as given, with no null coercion.
    /// </summary>
    public string DriverMissingLabel    { get => _driverMissingLabel;    set => Set(ref _driverMissingLabel,    value); }
    /// <summary>
    /// The `?? string.Empty` means a null write when the text is already empty counts as no change
    /// and raises nothing.
    /// </summary>
    public string StatusText            { get => _statusText;            set => Set(ref _statusText,            value ?? string.Empty); }
    /// <summary>
    /// Plug and Play identifiers stored verbatim, without a Source pair.
    /// </summary>
    public string PnpInstanceId         { get => _pnpInstanceId;         set => Set(ref _pnpInstanceId,         value); }
    /// <summary>
    /// Caption stored as given.
    /// </summary>
    public string PnpCaption            { get => _pnpCaption;            set => Set(ref _pnpCaption,            value); }

    // Данные для поиска параметров через AI
    public bool NeedsAiLookup { get => _needsAiLookup; set => Set(ref _needsAiLookup, value); }
    /// <summary>
    /// AiPciId is a separate string from PciIdString, and nothing copies one into the other.
    /// </summary>
    public string AiPciId     { get => _aiPciId;     set => Set(ref _aiPciId,     value); }
    /// <summary>
    /// The URL and the prompt are stored strings only. This class does not build them from other
    /// properties.
    /// </summary>
    public string GoogleSearchUrl { get => _googleSearchUrl; set => Set(ref _googleSearchUrl, value); }
    /// <summary>
    /// Prompt text stored as given.
    /// </summary>
    public string GeminiPrompt { get => _geminiPrompt; set => Set(ref _geminiPrompt, value); }

    // Название ядра/кристалла (например GB203, AD103, Navi 31, Intel GT2)
    public string ChipDie { get => _chipDie; set => Set(ref _chipDie, value); }
    /// <summary>
    /// ChipDie is independent of Codename and Architecture.
    /// </summary>
    public DataSource ChipDieSource { get => _chipDieSource; set => Set(ref _chipDieSource, value); }

    // Тензорные ядра (псевдоним TensorCoresCount)
    public int? TensorCores { get => TensorCoresCount; set => TensorCoresCount = value; }
    /// <summary>
    /// Forwards to TensorCoresCount. Example: TensorCores = 128 runs TensorCoresCount's setter, so
    /// Set gets name "TensorCoresCount", raises it, then raises "TensorCores" from AliasMap. The
    /// Source alias just forwards reads and writes.
    /// </summary>
    public DataSource TensorCoresSource { get => TensorCoresCountSource; set => TensorCoresCountSource = value; }

    // RT-ядра (псевдоним RayTracingCoresCount)
    public int? RtCores { get => RayTracingCoresCount; set => RayTracingCoresCount = value; }
    /// <summary>
    /// Forwards to RayTracingCoresCount, so a write here raises "RayTracingCoresCount" then
    /// "RtCores".
    /// </summary>
    public DataSource RtCoresSource { get => RayTracingCoresCountSource; set => RayTracingCoresCountSource = value; }

    // Текстурные блоки (псевдоним TmusCount)
    public int? Tmus { get => TmusCount; set => TmusCount = value; }
    /// <summary>
    /// Forwards to TmusCount, so a write raises "TmusCount" then "Tmus".
    /// </summary>
    public DataSource TmusSource { get => TmusCountSource; set => TmusCountSource = value; }

    // Блоки растровых операций (псевдоним RopsCount)
    public int? Rops { get => RopsCount; set => RopsCount = value; }
    /// <summary>
    /// Forwards to RopsCount, so a write raises "RopsCount" then "Rops".
    /// </summary>
    public DataSource RopsSource { get => RopsCountSource; set => RopsCountSource = value; }

    // Базовая частота (псевдоним BaseClockMhz)
    public double? BaseClock { get => BaseClockMhz; set => BaseClockMhz = value; }
    /// <summary>
    /// Forwards to BaseClockMhz, so a write raises "BaseClockMhz" then "BaseClock".
    /// </summary>
    public DataSource BaseClockSource { get => BaseClockMhzSource; set => BaseClockMhzSource = value; }

    // Разгонная частота (псевдоним BoostClockMhz)
    public double? BoostClock { get => BoostClockMhz; set => BoostClockMhz = value; }
    /// <summary>
    /// Forwards to BoostClockMhz, so a write raises "BoostClockMhz" then "BoostClock".
    /// </summary>
    public DataSource BoostClockSource { get => BoostClockMhzSource; set => BoostClockMhzSource = value; }

    // Тип видеопамяти (псевдоним MemoryType)
    public string? VramType { get => MemoryType; set => MemoryType = value; }
    /// <summary>
    /// Forwards to MemoryType, including null writes, so a write raises "MemoryType" then
    /// "VramType".
    /// </summary>
    public DataSource VramTypeSource { get => MemoryTypeSource; set => MemoryTypeSource = value; }

    // Ширина шины памяти в битах (псевдоним BusWidthBits)
    public int? MemoryBusWidth { get => BusWidthBits; set => BusWidthBits = value; }
    /// <summary>
    /// Forwards to BusWidthBits, so a write raises "BusWidthBits" then "MemoryBusWidth".
    /// </summary>
    public DataSource MemoryBusWidthSource { get => BusWidthBitsSource; set => BusWidthBitsSource = value; }

    // Поддержка ECC (Error-Correcting Code) памяти
    public string HasEccSupport { get => _hasEccSupport; set => Set(ref _hasEccSupport, value); }
    /// <summary>
    /// Held as a string rather than a bool, so whatever text a caller writes is what the UI shows.
    /// </summary>
    public DataSource HasEccSupportSource { get => _hasEccSupportSource; set => Set(ref _hasEccSupportSource, value); }

    // Диапазон TGP (Total Graphics Power)
    public string TgpRange { get => _tgpRange; set => Set(ref _tgpRange, value); }
    /// <summary>
    /// Range text, kept apart from the numeric TdpWatts and PowerManagementLimitWatts.
    /// </summary>
    public DataSource TgpRangeSource { get => _tgpRangeSource; set => Set(ref _tgpRangeSource, value); }

    // Тип шины PCI Express (Gen1, Gen2, Gen3, Gen4, Gen5)
    public string PcieInterface { get => _pcieInterface; set => Set(ref _pcieInterface, value); }
    /// <summary>
    /// Interface text, independent of the PcieLinkCurrent and PcieLinkMax strings.
    /// </summary>
    public DataSource PcieInterfaceSource { get => _pcieInterfaceSource; set => Set(ref _pcieInterfaceSource, value); }

    // Производительность ИИ INT8 Dense (TOPS) без sparsity
    public string AiPerformanceTops { get => _aiPerformanceTops; set => Set(ref _aiPerformanceTops, value); }
    /// <summary>
    /// String form of the TOPS figure, separate from EstimatedInt8DenseTops.
    /// </summary>
    public DataSource AiPerformanceTopsSource { get => _aiPerformanceTopsSource; set => Set(ref _aiPerformanceTopsSource, value); }

    // Поддерживаемые видеокодеки (псевдоним)
    public string VideoCodecs { get => VideoCodecsSupported; set => VideoCodecsSupported = value; }
    /// <summary>
    /// Forwards to VideoCodecsSupported, so a write raises "VideoCodecsSupported" then
    /// "VideoCodecs".
    /// </summary>
    public DataSource VideoCodecsSource { get => VideoCodecsSupportedSource; set => VideoCodecsSupportedSource = value; }

    // Поддержка дисплейных выходов
    public string DisplayOutputs { get => _displayOutputs; set => Set(ref _displayOutputs, value); }
    /// <summary>
    /// Display output text stored as given.
    /// </summary>
    public DataSource DisplayOutputsSource { get => _displayOutputsSource; set => Set(ref _displayOutputsSource, value); }

    // Версия Vulkan (например "1.3.289")
    public string VulkanVersion { get => _vulkanVersion; set => Set(ref _vulkanVersion, value); }
    /// <summary>
    /// Version text is stored without parsing.
    /// </summary>
    public DataSource VulkanVersionSource { get => _vulkanVersionSource; set => Set(ref _vulkanVersionSource, value); }

    // Сертифицированность ISV
    public string IsvCertified { get => _isvCertified; set => Set(ref _isvCertified, value); }
    /// <summary>
    /// Certification text stored as given.
    /// </summary>
    public DataSource IsvCertifiedSource { get => _isvCertifiedSource; set => Set(ref _isvCertifiedSource, value); }

    // Уровень точности сопоставления спецификации
    public int SpecMatchTier { get => _specMatchTier; set => Set(ref _specMatchTier, value); }

    // Ярлык класса спецификации
    public string SpecTierLabel { get => _specTierLabel; set => Set(ref _specTierLabel, value); }

    // true, когда показаны эталонные (номинальные) характеристики модели
    public bool IsReferenceNominal { get => _isReferenceNominal; set => Set(ref _isReferenceNominal, value); }

    // true для профессиональных (workstation) GPU
    public bool IsWorkstationGpu { get => _isWorkstationGpu; set => Set(ref _isWorkstationGpu, value); }

    // Текст техпроцесса (например "5nm")
    public string ProcessNodeText { get => _processNodeText; set => Set(ref _processNodeText, value); }
    /// <summary>
    /// SpecMatchTier, SpecTierLabel, IsReferenceNominal and IsWorkstationGpu above have no Source
    /// pair and are only changed by explicit writes.
    /// </summary>
    public DataSource ProcessNodeTextSource { get => _processNodeTextSource; set => Set(ref _processNodeTextSource, value); }

    // Подпись для типа шейдерных блоков
    public string ShaderUnitLabel { get => _shaderUnitLabel; set => Set(ref _shaderUnitLabel, value); }

    // Поколение RT-ядер и его источник
    public int? RtCoreGen { get => _rtCoreGen; set => Set(ref _rtCoreGen, value); }
    /// <summary>
    /// Generation number kept apart from RayTracingCoresCount and its RtCores alias.
    /// </summary>
    public DataSource RtCoreGenSource { get => _rtCoreGenSource; set => Set(ref _rtCoreGenSource, value); }

    // Версия OpenGL GPU (например, "4.5.0"); OpenCL (например, "3.0");
    // DirectX API (например, "DirectX 12"); AI-фреймворки (например, "ONNX Runtime, DirectML")
    public string OpenGlVersion { get => _openGlVersion; set => Set(ref _openGlVersion, value); }
    /// <summary>
    /// Each API version string below has its own Source, set independently.
    /// </summary>
    public DataSource OpenGlVersionSource { get => _openGlVersionSource; set => Set(ref _openGlVersionSource, value); }
    /// <summary>
    /// OpenCL version text, compared ordinally when checking for a change.
    /// </summary>
    public string OpenClVersion { get => _openClVersion; set => Set(ref _openClVersion, value); }
    /// <summary>
    /// Source for the OpenCL version.
    /// </summary>
    public DataSource OpenClVersionSource { get => _openClVersionSource; set => Set(ref _openClVersionSource, value); }
    /// <summary>
    /// DirectX API level text, separate from DirectXVersion and DirectXFeatureLevel.
    /// </summary>
    public string DirectXApiLevel { get => _directXApiLevel; set => Set(ref _directXApiLevel, value); }
    /// <summary>
    /// Source for the DirectX API level.
    /// </summary>
    public DataSource DirectXApiLevelSource { get => _directXApiLevelSource; set => Set(ref _directXApiLevelSource, value); }
    /// <summary>
    /// AI frameworks text, kept apart from DirectMlStatus and DirectMlAvailable.
    /// </summary>
    public string AiFrameworks { get => _aiFrameworks; set => Set(ref _aiFrameworks, value); }
    /// <summary>
    /// Source for the AI frameworks text.
    /// </summary>
    public DataSource AiFrameworksSource { get => _aiFrameworksSource; set => Set(ref _aiFrameworksSource, value); }

    // Признак энергосберегающей модификации (например Max-Q) и его подпись
    public bool IsPowerSaving { get => _isPowerSaving; set => Set(ref _isPowerSaving, value); }
    /// <summary>
    /// The flag and its label are separate writes. A caller clearing IsPowerSaving must also clear
    /// PowerSavingLabel if the UI should stop showing it.
    /// </summary>
    public string PowerSavingLabel { get => _powerSavingLabel; set => Set(ref _powerSavingLabel, value); }
}
