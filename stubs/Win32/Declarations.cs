// Stand-in for the Windows.Win32 interop declarations that Microsoft.Windows.CsWin32 would generate:
// only the types and members that src/ uses, in the shapes its calls need. The functions behind
// PInvoke are a managed stand-in of the Cloud Files API (CloudFilesApi.cs), which Wine lacks.
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation
{
    internal readonly record struct HRESULT(int Value)
    {
        internal static readonly HRESULT S_OK = new(0);
        internal bool Failed => Value < 0;
        internal HRESULT ThrowOnFailure()
        {
            Marshal.ThrowExceptionForHR(Value);
            return this;
        }
    }

    internal readonly record struct NTSTATUS(int Value);
}

namespace Windows.Win32.Storage.FileSystem
{
    [Flags]
    internal enum FILE_FLAGS_AND_ATTRIBUTES : uint
    {
        FILE_ATTRIBUTE_DIRECTORY = 0x10,
        FILE_ATTRIBUTE_NORMAL = 0x80,
    }

    internal struct FILE_BASIC_INFO
    {
        internal long CreationTime;
        internal long LastAccessTime;
        internal long LastWriteTime;
        internal long ChangeTime;
        internal uint FileAttributes;
    }
}

namespace Windows.Win32.Storage.CloudFilters
{
    using Windows.Win32.Foundation;
    using Windows.Win32.Storage.FileSystem;

    internal struct CF_PLATFORM_INFO
    {
        internal uint BuildNumber;
        internal uint RevisionNumber;
    }

    internal struct CF_CONNECTION_KEY
    {
        internal long Internal;
    }

    internal unsafe struct CF_SYNC_REGISTRATION
    {
        internal char* ProviderName;
        internal Guid ProviderId;
    }

    internal struct CF_SYNC_POLICIES { }

    internal enum CF_REGISTER_FLAGS
    {
        CF_REGISTER_FLAG_NONE = 0,
    }

    internal struct CF_FS_METADATA
    {
        internal FILE_BASIC_INFO BasicInfo;
        internal long FileSize;
    }

    [Flags]
    internal enum CF_PLACEHOLDER_CREATE_FLAGS
    {
        CF_PLACEHOLDER_CREATE_FLAG_NONE = 0,
        CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 1,
        CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 2,
    }

    [Flags]
    internal enum CF_CREATE_FLAGS
    {
        CF_CREATE_FLAG_NONE = 0,
        CF_CREATE_FLAG_STOP_ON_ERROR = 1,
    }

    internal unsafe struct CF_PLACEHOLDER_CREATE_INFO
    {
        internal char* RelativeFileName;
        internal CF_FS_METADATA FsMetadata;
        internal void* FileIdentity;
        internal uint FileIdentityLength;
        internal CF_PLACEHOLDER_CREATE_FLAGS Flags;
    }

    internal enum CF_CALLBACK_TYPE : uint
    {
        CF_CALLBACK_TYPE_FETCH_DATA = 0,
        CF_CALLBACK_TYPE_CANCEL_FETCH_DATA = 2,
        CF_CALLBACK_TYPE_NONE = 0xFFFFFFFF,
    }

    [Flags]
    internal enum CF_CONNECT_FLAGS
    {
        CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH = 4,
        CF_CONNECT_FLAG_BLOCK_SELF_IMPLICIT_HYDRATION = 8,
    }

    internal unsafe struct CF_CALLBACK_INFO
    {
        internal CF_CONNECTION_KEY ConnectionKey;
        internal long FileSize;
        internal void* FileIdentity;
        internal uint FileIdentityLength;
        internal long TransferKey;
        internal long RequestKey;
    }

    internal struct CF_CALLBACK_PARAMETERS
    {
        internal FETCHDATA FetchData;

        internal struct FETCHDATA
        {
            internal long RequiredFileOffset;
            internal long RequiredLength;
        }
    }

    internal unsafe delegate void CF_CALLBACK(CF_CALLBACK_INFO* CallbackInfo, CF_CALLBACK_PARAMETERS* CallbackParameters);

    internal struct CF_CALLBACK_REGISTRATION
    {
        internal CF_CALLBACK_TYPE Type;
        internal CF_CALLBACK? Callback;
    }

    internal enum CF_OPERATION_TYPE
    {
        CF_OPERATION_TYPE_TRANSFER_DATA = 0,
    }

    internal struct CF_OPERATION_INFO
    {
        internal CF_OPERATION_TYPE Type;
        internal CF_CONNECTION_KEY ConnectionKey;
        internal long TransferKey;
    }

    internal struct CF_OPERATION_PARAMETERS
    {
        internal TRANSFERDATA TransferData;

        internal unsafe struct TRANSFERDATA
        {
            internal NTSTATUS CompletionStatus;
            internal void* Buffer;
            internal long Offset;
            internal long Length;
        }
    }
}
