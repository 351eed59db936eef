namespace SysInfoWpf.Services;

// Khoi DML cho check "Nhan ma tran DirectML (GEMM)": hang so DML/D3D12, IID,
// struct native va phep GEMM tham chieu tren CPU de doi chieu ket qua GPU.
internal static class DmlMatMulCore
{
    /// <summary>Tieu de check GEMM DirectML.</summary>
    internal const string MatMulCheckTitle = "Nhân ma trận DirectML (GEMM) đối chiếu CPU";

    /// <summary>DML_OPERATOR_GEMM.</summary>
    internal const int DML_OPERATOR_GEMM = 54;

    /// <summary>DML_TENSOR_DATA_TYPE_FLOAT32 (kieu du lieu tensor co ban).</summary>
    internal const int DML_TENSOR_DATA_TYPE_FLOAT32 = 1;

    /// <summary>DML_TENSOR_TYPE_BUFFER.</summary>
    internal const int DML_TENSOR_TYPE_BUFFER = 1;

    /// <summary>DML_BINDING_TYPE_NONE.</summary>
    internal const int DML_BINDING_TYPE_NONE = 0;

    /// <summary>DML_BINDING_TYPE_BUFFER.</summary>
    internal const int DML_BINDING_TYPE_BUFFER = 1;

    /// <summary>DML_EXECUTION_FLAG_NONE.</summary>
    internal const int DML_EXECUTION_FLAG_NONE = 0;

    /// <summary>DML_EXECUTION_FLAG_ALLOW_HALF_PRECISION.</summary>
    internal const int DML_EXECUTION_FLAG_ALLOW_HALF_PRECISION = 1;

    /// <summary>DML_EXECUTION_FLAG_DISABLE_META_COMMANDS.</summary>
    internal const int DML_EXECUTION_FLAG_DISABLE_META_COMMANDS = 2;

    /// <summary>DML_EXECUTION_FLAG_DESCRIPTORS_VOLATILE.</summary>
    internal const int DML_EXECUTION_FLAG_DESCRIPTORS_VOLATILE = 4;

    /// <summary>DML_TENSOR_FLAG_NONE.</summary>
    internal const int DML_TENSOR_FLAG_NONE = 0;

    /// <summary>DML_MATRIX_TRANSFORM_NONE.</summary>
    internal const int DML_MATRIX_TRANSFORM_NONE = 0;

    /// <summary>DML_MATRIX_TRANSFORM_TRANSPOSE.</summary>
    internal const int DML_MATRIX_TRANSFORM_TRANSPOSE = 1;

    /// <summary>Slot IDMLDevice::CheckFeatureSupport.</summary>
    internal const int SLOT_IDMLDEVICE_CHECK_FEATURE_SUPPORT = 7;

    /// <summary>Slot IDMLDevice::CreateOperator.</summary>
    internal const int SLOT_IDMLDEVICE_CREATE_OPERATOR = 8;

    /// <summary>Slot IDMLDevice::CompileOperator.</summary>
    internal const int SLOT_IDMLDEVICE_COMPILE_OPERATOR = 9;

    /// <summary>Slot IDMLDevice::CreateOperatorInitializer.</summary>
    internal const int SLOT_IDMLDEVICE_CREATE_OPERATOR_INITIALIZER = 10;

    /// <summary>Slot IDMLDevice::CreateCommandRecorder.</summary>
    internal const int SLOT_IDMLDEVICE_CREATE_COMMAND_RECORDER = 11;

    /// <summary>Slot IDMLDevice::CreateBindingTable.</summary>
    internal const int SLOT_IDMLDEVICE_CREATE_BINDING_TABLE = 12;

    /// <summary>Slot IDMLDispatchable::GetBindingProperties.</summary>
    internal const int SLOT_IDMLDISPATCHABLE_GET_BINDING_PROPERTIES = 8;

    /// <summary>Slot IDMLBindingTable::BindInputs.</summary>
    internal const int SLOT_IDMLBINDINGTABLE_BIND_INPUTS = 8;

    /// <summary>Slot IDMLBindingTable::BindOutputs.</summary>
    internal const int SLOT_IDMLBINDINGTABLE_BIND_OUTPUTS = 9;

    /// <summary>Slot IDMLBindingTable::BindTemporaryResource.</summary>
    internal const int SLOT_IDMLBINDINGTABLE_BIND_TEMPORARY_RESOURCE = 10;

    /// <summary>Slot IDMLBindingTable::BindPersistentResource.</summary>
    internal const int SLOT_IDMLBINDINGTABLE_BIND_PERSISTENT_RESOURCE = 11;

    /// <summary>Slot IDMLCommandRecorder::RecordDispatch.</summary>
    internal const int SLOT_IDMLCOMMANDRECORDER_RECORD_DISPATCH = 8;

    /// <summary>D3D12_HEAP_TYPE_DEFAULT.</summary>
    internal const int D3D12_HEAP_TYPE_DEFAULT = 1;

    /// <summary>D3D12_HEAP_TYPE_UPLOAD.</summary>
    internal const int D3D12_HEAP_TYPE_UPLOAD = 2;

    /// <summary>D3D12_HEAP_TYPE_READBACK.</summary>
    internal const int D3D12_HEAP_TYPE_READBACK = 3;

    /// <summary>D3D12_RESOURCE_STATE_COMMON.</summary>
    internal const int D3D12_RESOURCE_STATE_COMMON = 0;

    /// <summary>D3D12_RESOURCE_STATE_UNORDERED_ACCESS.</summary>
    internal const int D3D12_RESOURCE_STATE_UNORDERED_ACCESS = 8;

    /// <summary>D3D12_RESOURCE_STATE_COPY_DEST.</summary>
    internal const int D3D12_RESOURCE_STATE_COPY_DEST = 1024;

    /// <summary>D3D12_RESOURCE_STATE_COPY_SOURCE.</summary>
    internal const int D3D12_RESOURCE_STATE_COPY_SOURCE = 2048;

    /// <summary>D3D12_RESOURCE_STATE_GENERIC_READ.</summary>
    internal const int D3D12_RESOURCE_STATE_GENERIC_READ = 2755;

    /// <summary>D3D12_DESCRIPTOR_HEAP_TYPE_CBV_SRV_UAV.</summary>
    internal const int D3D12_DESCRIPTOR_HEAP_TYPE_CBV_SRV_UAV = 0;

    /// <summary>D3D12_DESCRIPTOR_HEAP_FLAG_SHADER_VISIBLE.</summary>
    internal const int D3D12_DESCRIPTOR_HEAP_FLAG_SHADER_VISIBLE = 1;

    /// <summary>D3D12_RESOURCE_BARRIER_TYPE_TRANSITION.</summary>
    internal const int D3D12_RESOURCE_BARRIER_TYPE_TRANSITION = 0;

    /// <summary>D3D12_RESOURCE_BARRIER_ALL_SUBRESOURCES.</summary>
    internal const uint D3D12_RESOURCE_BARRIER_ALL_SUBRESOURCES = 4294967295u;

    /// <summary>Cac IID can cho GEMM da san sang (khong rong).</summary>
    internal static bool DmlMatMulIidsReady =>
        IID_IDMLOperator != System.Guid.Empty
        && IID_IDMLCompiledOperator != System.Guid.Empty
        && IID_IDMLOperatorInitializer != System.Guid.Empty
        && IID_IDMLCommandRecorder != System.Guid.Empty
        && IID_IDMLBindingTable != System.Guid.Empty
        && IID_ID3D12DescriptorHeap != System.Guid.Empty;

    /// <summary>Dien du lieu dau vao A (MxK), B (KxN), C (MxN) theo ham luong giac co dinh.</summary>
    internal static void MatMulFillInputs(float[] A, float[] B, float[] C, int M, int N, int K)
    {
        // Fills A, B and C row-major with fixed trigonometric values, so every run compares the
        // GPU against the same reference. A is M×K (element [row, col] at row*K+col), B is K×N,
        // and C is M×N. Each array must hold at least that many floats. For example, A[1*K+2] =
        // sin(1.3) ≈ 0.964.
        for (int row = 0; row < M; row++)
        {
            for (int col = 0; col < K; col++)
            {
                A[row * K + col] = (float)System.Math.Sin(row * 0.7 + col * 0.3);
            }
        }
        for (int row = 0; row < K; row++)
        {
            for (int col = 0; col < N; col++)
            {
                B[row * N + col] = (float)System.Math.Cos(row * 0.5 + col * 0.9);
            }
        }
        // C is scaled by 0.1, so it stays within [-0.1, 0.1] and the beta*C term stays small next
        // to the A*B product.
        for (int row = 0; row < M; row++)
        {
            for (int col = 0; col < N; col++)
            {
                C[row * N + col] = (float)(0.1 * System.Math.Sin(row + col));
            }
        }
    }

    /// <summary>GEMM tham chieu tren CPU: output = alpha*A*B + beta*C.</summary>
    internal static void CpuGemm(float[] A, float[] B, float[] C, float[] output, int M, int N, int K, float alpha, float beta)
    {
        // Row-major reference for output = alpha*A*B + beta*C with no transposes. The layout must
        // match the one used by MatMulFillInputs, and output needs M*N slots.
        for (int row = 0; row < M; row++)
        {
            for (int col = 0; col < N; col++)
            {
                // The dot product is accumulated in double, so the CPU reference carries less
                // rounding error than a float GPU result. Only the final value is narrowed to
                // float.
                double sum = 0d;
                for (int i = 0; i < K; i++)
                {
                    sum += (double)A[row * K + i] * B[i * N + col];
                }
                // alpha*sum is computed in double before the single cast to float.
                output[row * N + col] = (float)(alpha * sum + beta * C[row * N + col]);
            }
        }
    }

    /// <summary>So khop output GPU voi tham chieu CPU: moi phan tu phai nam trong sai so.</summary>
    internal static bool MatMulWithinTolerance(float[] gpu, float[] cpu, out double maxAbsError)
    {
        // Walks gpu.Length elements, so cpu must be at least that long. Empty arrays return true
        // with maxAbsError 0.
        maxAbsError = 0d;
        bool allOk = true;
        for (int i = 0; i < gpu.Length; i++)
        {
            double diff = System.Math.Abs((double)gpu[i] - cpu[i]);
            // A NaN on either side, or infinities of the same sign, give a NaN diff. That fails
            // the check and pins maxAbsError at +∞. Later finite diffs cannot exceed +∞, so it
            // stays there.
            if (double.IsNaN(diff))
            {
                allOk = false;
                maxAbsError = double.PositiveInfinity;
            }
            else
            {
                if (diff > maxAbsError)
                {
                    maxAbsError = diff;
                }
                // The tolerance is 0.01 absolute plus 1% of the reference magnitude. For cpu = 2.0
                // the limit is 0.01 + 0.02 = 0.03, so a diff of 0.025 passes. An infinite diff
                // against a finite reference fails here.
                if (diff > 0.01 + 0.01 * System.Math.Abs((double)cpu[i]))
                {
                    allOk = false;
                }
            }
        }
        // maxAbsError covers every element even after a failure, so the reported error is the
        // worst one, not the first.
        return allOk;
    }

    /// <summary>Them check GEMM o trang thai bo qua voi noi dung cho truoc.</summary>
    internal static void AddDmlSkipText(List<NpuCheck> checks, string detail)
    {
        checks.Add(new NpuCheck(MatMulCheckTitle, NpuCheckState.Skip, detail, false));
    }

    /// <summary>Them check GEMM bo qua vi mot buoc tra ve HRESULT loi.</summary>
    internal static void AddDmlSkip(List<NpuCheck> checks, string step, int hr)
    {
        // X8 prints the int as its 32-bit two's-complement pattern, so a failing HRESULT still
        // shows eight hex digits; for example, -1 gives "0xFFFFFFFF". InvariantCulture keeps the
        // text the same in every locale.
        AddDmlSkipText(checks, "Bỏ qua - bước " + step + " thất bại (HRESULT 0x" + hr.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + ")");
    }

    /// <summary>
    /// A Guid.Empty in any of these six fields makes DmlMatMulIidsReady false. Keep that property's
    /// list in step with these fields.
    /// </summary>
    internal static readonly System.Guid IID_IDMLOperator = new System.Guid("26caae7a-3081-4633-9581-226fbe57695d");
    internal static readonly System.Guid IID_IDMLCompiledOperator = new System.Guid("6b15e56a-bf5c-4902-92d8-da3a650afea4");
    internal static readonly System.Guid IID_IDMLOperatorInitializer = new System.Guid("427c1113-435c-469c-8676-4d5dd072f813");
    internal static readonly System.Guid IID_IDMLCommandRecorder = new System.Guid("e6857a76-2e3e-4fdd-bff4-5d2ba10fb453");
    internal static readonly System.Guid IID_IDMLBindingTable = new System.Guid("29c687dc-de74-4e3b-ab00-1168f2fc3cfc");
    internal static readonly System.Guid IID_ID3D12DescriptorHeap = new System.Guid("8efb471d-616c-4f49-90f7-127bb763fa51");

    // Layout struct khop native DirectML.h/d3d12.h tren x64.
    internal struct DmlTensorDesc
    {
        /// <summary>Kieu mo ta tensor (DML_TENSOR_TYPE_xxx).</summary>
        public int Type;

        /// <summary>Struct mo ta tensor cu the (@p Type == DML_TENSOR_TYPE_BUFFER dung DML_BUFFER_TENSOR_DESC).</summary>
        public nint Desc;
    }

    /// <summary>
    /// Fields mirror the native buffer tensor desc in order and width. On x64, Sizes begins at
    /// offset 16 after 4 bytes of padding following DimensionCount. Sizes and Strides point to
    /// DimensionCount-long native arrays, which must stay valid until the native call that reads
    /// this desc returns.
    /// </summary>
    internal struct DmlBufferTensorDesc
    {
        /// <summary>Kieu du lieu tensor (DML_TENSOR_DATA_TYPE_xxx).</summary>
        public int DataType;

        /// <summary>Co mo ta tensor (DML_TENSOR_FLAG_xxx).</summary>
        public int Flags;

        /// <summary>So chieu cua @p Sizes/@p Strides.</summary>
        public uint DimensionCount;

        /// <summary>Mang @p DimensionCount nguyen, so phan tu moi chieu.</summary>
        public nint Sizes;

        /// <summary>Mang @p DimensionCount nguyen, buoc (phan tu) moi chieu.</summary>
        public nint Strides;

        /// <summary>Tong so byte tensor chiem tren GPU.</summary>
        public ulong TotalTensorSizeInBytes;

        /// <summary>Can le offset co so duoc bao dam.</summary>
        public uint GuaranteedBaseOffsetAlignment;
    }

    /// <summary>
    /// Desc points to the struct matching Type. For DML_OPERATOR_GEMM, that is DmlGemmOperatorDesc.
    /// </summary>
    internal struct DmlOperatorDesc
    {
        /// <summary>Kieu operator DML (DML_OPERATOR_xxx).</summary>
        public int Type;

        /// <summary>Struct mo ta operator cu the (@p Type == DML_OPERATOR_GEMM dung DML_GEMM_OPERATOR_DESC).</summary>
        public nint Desc;
    }

    /// <summary>
    /// The four tensor fields point to DmlTensorDesc values, and the field order must match the
    /// native GEMM desc. A zero CTensor or FusedActivation means the native side sees a null
    /// pointer.
    /// </summary>
    internal struct DmlGemmOperatorDesc
    {
        /// <summary>Dau vao ma tran A.</summary>
        public nint ATensor;

        /// <summary>Dau vao ma tran B.</summary>
        public nint BTensor;

        /// <summary>Ma tran C tham gia phep cong GEMM (= 0 neu khong dung).</summary>
        public nint CTensor;

        /// <summary>Ma tran dau ra Y = alpha*A*B + beta*C.</summary>
        public nint OutputTensor;

        /// <summary>DML_MATRIX_TRANSFORM_xxx: co chuyen vi A hay khong.</summary>
        public int TransA;

        /// <summary>DML_MATRIX_TRANSFORM_xxx: co chuyen vi B hay khong.</summary>
        public int TransB;

        /// <summary>He so scalar alpha.</summary>
        public float Alpha;

        /// <summary>He so scalar beta.</summary>
        public float Beta;

        /// <summary>Operator kich hoat gop kem (= 0 neu khong dung).</summary>
        public nint FusedActivation;
    }

    /// <summary>
    /// CpuHandle and GpuHandle carry the raw pointer values of the D3D12 descriptor handles as
    /// 64-bit integers.
    /// </summary>
    internal struct DmlBindingTableDesc
    {
        /// <summary>Operator hoac compiled operator can bind.</summary>
        public nint Dispatchable;

        /// <summary>Handle descriptor CPU bat dau.</summary>
        public ulong CpuHandle;

        /// <summary>Handle descriptor GPU bat dau.</summary>
        public ulong GpuHandle;

        /// <summary>So descriptor trong vung (@p CpuHandle, @p GpuHandle).</summary>
        public uint SizeInDescriptors;
    }

    /// <summary>
    /// Filled in by native code. RequiredDescriptorCount sizes the descriptor heap and binding
    /// table.
    /// </summary>
    internal struct DmlBindingProperties
    {
        /// <summary>So descriptor can cap phat. GetBindingProperties ghi.</summary>
        public uint RequiredDescriptorCount;

        /// <summary>So byte resource tam thoi can cap phat. GetBindingProperties ghi.</summary>
        public ulong TemporaryResourceSize;

        /// <summary>So byte resource ben vung can cap phat. GetBindingProperties ghi.</summary>
        public ulong PersistentResourceSize;
    }

    /// <summary>
    /// A Type of DML_BINDING_TYPE_NONE with a zero Desc leaves that input or output slot unbound.
    /// </summary>
    internal struct DmlBindingDesc
    {
        /// <summary>DML_BINDING_TYPE_xxx: NONE cho slot bo trong, BUFFER tro den @p Desc la <see cref="DmlBufferBinding"/>.</summary>
        public int Type;

        /// <summary>Struct mo ta binding cu the (@p Type == DML_BINDING_TYPE_BUFFER).</summary>
        public nint Desc;
    }

    internal struct DmlBufferBinding
    {
        /// <summary>Pointer ID3D12Resource duoc bind.</summary>
        public nint Buffer;

        /// <summary>Offset byte tinh tu dau @p Buffer.</summary>
        public ulong Offset;

        /// <summary>So byte tinh tu @p Offset.</summary>
        public ulong SizeInBytes;
    }

    /// <summary>
    /// The layout matches the native heap desc.
    /// </summary>
    internal struct D3D12DescriptorHeapDesc
    {
        /// <summary>D3D12_DESCRIPTOR_HEAP_TYPE_CBV_SRV_UAV.</summary>
        public int Type;

        /// <summary>So descriptor trong heap.</summary>
        public uint NumDescriptors;

        /// <summary>D3D12_DESCRIPTOR_HEAP_FLAG_NONE hoac D3D12_DESCRIPTOR_HEAP_FLAG_SHADER_VISIBLE.</summary>
        public int Flags;

        /// <summary>Node mask GPU, thuong = 0.</summary>
        public uint NodeMask;
    }

    /// <summary>
    /// Mirrors the native barrier with the transition union members inlined after Resource.
    /// Reordering the fields breaks the by-value layout.
    /// </summary>
    internal struct D3D12ResourceBarrier
    {
        /// <summary>D3D12_RESOURCE_BARRIER_TYPE_xxx.</summary>
        public int Type;

        /// <summary>D3D12_RESOURCE_BARRIER_FLAG_xxx.</summary>
        public int Flags;

        /// <summary>ID3D12Resource can chuyen.</summary>
        public nint Resource;

        /// <summary>Chi so subresource, thuong la D3D12_RESOURCE_BARRIER_ALL_SUBRESOURCES.</summary>
        public uint Subresource;

        /// <summary>D3D12_RESOURCE_STATE_xxx truoc khi chuyen.</summary>
        public int StateBefore;

        /// <summary>D3D12_RESOURCE_STATE_xxx sau khi chuyen.</summary>
        public int StateAfter;
    }

    /// <summary>
    /// In D3D12, End is one past the last byte. A range with Begin equal to End tells Map or Unmap
    /// that no bytes were touched.
    /// </summary>
    internal struct D3D12Range
    {
        /// <summary>Byte dau cua vung Map.</summary>
        public ulong Begin;

        /// <summary>Byte cuoi cua vung Map.</summary>
        public ulong End;
    }
}
