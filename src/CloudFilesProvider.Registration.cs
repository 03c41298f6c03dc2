using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;

namespace TelveFen.Provider;

internal sealed partial class CloudFilesProvider
{
    internal static unsafe void Register(string rootPath)
    {
        // Seed and unregister expect the root folder to exist.
        Directory.CreateDirectory(rootPath);
        fixed (char* name = "TelveFen")
        {
            var registration = new CF_SYNC_REGISTRATION { ProviderName = name, ProviderId = ProviderId };
            PInvoke.CfRegisterSyncRoot(rootPath, registration, default, CF_REGISTER_FLAGS.CF_REGISTER_FLAG_NONE).ThrowOnFailure();
        }
    }

    private static unsafe void ExecuteTransfer(CF_CALLBACK_INFO* info, byte* buffer, long offset, long length, bool success)
    {
        var operation = new CF_OPERATION_INFO { Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA, ConnectionKey = info->ConnectionKey, TransferKey = info->TransferKey };
        var parameters = new CF_OPERATION_PARAMETERS
        {
            // STATUS_UNSUCCESSFUL tells the filter that this range could not be read.
            TransferData = new() { CompletionStatus = new NTSTATUS(success ? 0 : unchecked((int)0xC0000001)), Buffer = buffer, Offset = offset, Length = length }
        };
        PInvoke.CfExecute(operation, ref parameters).ThrowOnFailure();
    }
}
