/*
 * Every operation returns a response whose Status tells success or the reason for failure, rather
 * than throwing, and callers check Succeeded. The static helpers build those responses in one
 * place, so each status always carries the same message. MultipleOperationAsync turns any
 * exception from a delete into a failed response. Methods that move content take a progress
 * callback reporting bytes against a total.
 */
namespace MelviZa.Storage;

/// <summary>
/// A versioned blob store: content with attributes, snapshots, soft delete and locks.
/// </summary>
public interface IBlobStorage
{
    /// <summary>
    /// Request fields are nullable, so an implementation must handle a missing BlobId itself.
    /// </summary>
    Task<RetrieveResponse> RetrieveAsync(RetrieveRequest request, CancellationToken cancellationToken = default);
    Task<PushResponse> PushAsync(PushRequest request, Stream stream, IProgress<ProgressEventArgs>? progressCallback = null, CancellationToken cancellationToken = default);
    Task<PullResponse> GetThumbnailAsync(PullRequest request, Stream stream, IProgress<ProgressEventArgs>? progressCallback = null, CancellationToken cancellationToken = default);
    Task<PullResponse> PullAsync(PullRequest request, Stream stream, IProgress<ProgressEventArgs>? progressCallback = null, CancellationToken cancellationToken = default);
    Task<DeleteResponse> DeleteAsync(DeleteRequest request, CancellationToken cancellationToken = default);
    Task<UndeleteResponse> RestoreAsync(UndeleteRequest request, CancellationToken cancellationToken = default);
    Task<TakeSnapshotResponse> TakeSnapshotAsync(TakeSnapshotRequest request, IProgress<ProgressEventArgs>? progressCallback = null, CancellationToken cancellationToken = default);
    Task<RevertSnapshotResponse> RevertSnapshotAsync(RevertSnapshotRequest request, IProgress<ProgressEventArgs>? progressCallback = null, CancellationToken cancellationToken = default);
    Task<AcquireLockResponse> AcquireLockAsync(AcquireLockRequest request, CancellationToken cancellationToken = default);
    Task<ReleaseLockResponse> ReleaseLockAsync(ReleaseLockRequest request, CancellationToken cancellationToken = default);
    Task<UpdateAttributesResponse> UpdateAttributesAsync(UpdateAttributesRequest request, CancellationToken cancellationToken = default);
    Task<CleanResponse> CleanAsync(CleanRequest request, CancellationToken cancellationToken = default);
    Task<CopySnapshotResponse> CopySnapshotAsync(CopySnapshotRequest request, IProgress<ProgressEventArgs>? progressCallback = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Called through the interface name, as IBlobStorage.Ok&lt;PushResponse&gt;(), since static
    /// members are not inherited by implementations.
    /// </summary>
    static T Ok<T>() where T : BlobResponseBase, new() => new() { Status = FileOperationStatus.Success };
    static T NotFound<T>() where T : BlobResponseBase, new() =>
        new() { Status = FileOperationStatus.NotFound, ErrorMessage = "Elemento non trovato." };
    static T Deleted<T>() where T : BlobResponseBase, new() =>
        new() { Status = FileOperationStatus.Deleted, ErrorMessage = "Elemento eliminato." };
    static T Locked<T>() where T : BlobResponseBase, new() =>
        new() { Status = FileOperationStatus.Locked, ErrorMessage = "Elemento bloccato." };

    /// <summary>
    /// Runs the delete for the request; an exception becomes a GeneralFailure response.
    /// </summary>
    static async Task<DeleteResponse> MultipleOperationAsync(
        DeleteRequest request,
        Func<DeleteRequest, DeleteResponse, CancellationToken, Task<DeleteResponse>> operation,
        CancellationToken cancellationToken = default)
    {
        // The response is created here and handed to the operation, so the catch can mark the same
        // object as failed.
        var response = new DeleteResponse();
        try
        {
            return await operation(request, response, cancellationToken);
        }
        catch (Exception e)
        {
            // Every exception type is caught, so a cancellation also comes back as GeneralFailure
            // with the exception's message.
            response.Status = FileOperationStatus.GeneralFailure;
            response.ErrorMessage = e.Message;
            return response;
        }
    }
}
