/*
 * Keeps versioned blobs for one tenant. A Blob row points at its current BlobSnapshot, each
 * snapshot's metadata is stored as BlobAttribute rows, and its content and attributes are written
 * to files through BlobFile, keyed by tenant, blob and snapshot id. PushAsync keeps the previous
 * version as a separate snapshot unless Overwrite is set, and TakeSnapshotAsync,
 * RevertSnapshotAsync and CopySnapshotAsync each add a new snapshot. RetrieveAsync lists blobs and
 * attribute-derived folders, and PullAsync streams content. Most operations first check
 * IsDeletedAsync and IsLockedAsync and run in a LocalTransaction that joins any open transaction,
 * so nested calls commit once.
 */
using MelviZa.API.Database.Tenants;
using MelviZa.API.Extensions;
using MelviZa.Collections;
using MelviZa.Entity;
using MelviZa.Extensions;
using MelviZa.IO;
using MelviZa.Reflection;
using MelviZa.Storage;
using MelviZa.Storage.Models;
using MelviZa.Storage.ViewModels;
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using MimeKit;
using SkiaSharp;
using static MelviZa.Storage.IBlobStorage;

namespace MelviZa.API.Storage;

/// <summary>
/// Bound to one TenantDb and one Session for its lifetime. Every read, save and transaction of
/// every method goes through that single context. Entities loaded by one step, such as the Blob
/// found before a lock check, are therefore the same tracked instances that later steps change and
/// save.
/// </summary>
public sealed class LocalBlobStorage : IBlobStorage
{
    // Database Fields
    // ================================================================
    private TenantDb _db;

    // Session Fields
    // ================================================================
    private Session session;

    // Constructor
    // ================================================================
    public LocalBlobStorage(TenantDb db, Session session)
    {
        // The context serves every query, save and transaction below. The session's TenantId picks
        // the tenant folder for every BlobFile and for the cleaner; a fixed fallback string is
        // used when TenantId is null.
        _db = db;
        this.session = session;
    }

    // Interface Implementations
    // ================================================================
    public async Task<RetrieveResponse> RetrieveAsync(
        RetrieveRequest request,
        CancellationToken cancellationToken = default)
    {
        // One response carries both a page of blobs and a page of folders. Count is the sum of
        // both totals, while Skip and Take are applied to each list separately. A single page can
        // therefore hold up to Take blobs plus up to Take folders.
        RetrieveResponse response = new RetrieveResponse();
        // When a later step throws, the values already set on the response stay there, such as
        // Count or Blobs, next to the GeneralFailure status.
        try
        {
            // Initialize
            // ================================================================
            _db.ChangeTracker.QueryTrackingBehavior = request.Lock == true ?
                QueryTrackingBehavior.TrackAll :
                QueryTrackingBehavior.NoTracking;
            // The tracking mode set just above belongs to the context, not to this query. With
            // Lock true, every later query on the same context also tracks its results. The
            // setting stays on the context after this method returns.
            IQueryable<Blob> qry_blobs = _db.Set<Blob>();

            // Filter by Id
            // ================================================================
            qry_blobs = FilterById(qry_blobs, request);

            // Filter by Path
            // ================================================================
            string? cwd;
            // cwd comes back null unless a Hierarchy is given without a BlobId and Path has fewer
            // segments than Hierarchy. When set, it names the attribute key whose distinct values
            // are listed as folders further down.
            qry_blobs = FilterByPath(qry_blobs, request, out cwd);

            // Query Blob List
            // ================================================================
            var qry_blobvm = qry_blobs
                .Select(b => new
                {
                    b.Id,
                    SnapshotId = b.SnapshotId,
                    Name = b.Snapshot.Name ?? "N/A",
                    Updated = b.Updated,
                    UpdatedBy = b.UpdatedBy,
                    Size = b.Snapshot.Size ?? 0,
                    Hashcode = b.Snapshot.Hashcode ?? 0,
                    Expires = b.Snapshot.Expires,
                    Attributes = b.Snapshot.Attributes
                });

            // The count runs before sorting and paging, so it is the total number of matching
            // blobs, not the size of the page. Any() on the next step sends a separate query of
            // its own.
            response.Count = await qry_blobvm.CountAsync(cancellationToken);
            // Sorting, paging and the load only run when at least one blob matches. Otherwise
            // Blobs keeps whatever default the response type gives it.
            if (qry_blobvm.Any())
            {
                // Pagination Map
                // ================================================================
                Dictionary<string, string> pagination = new Dictionary<string, string>
                {
                    { "name", "Name" },
                    { "updated", "Updated" },
                    { "bytes", "Size" },
                };

                // Paginate Query
                // ================================================================
                qry_blobvm = qry_blobvm.Sort($"{(pagination.ContainsKey(request.SortBy?.ToLower() ?? "") ? pagination[request.SortBy!.ToLower()] : pagination["name"])} {request.SortOrder ?? "asc"}");
                // The sort string above lowercases SortBy before the lookup and falls back to Name
                // for a null or unknown key. SortOrder is passed through as written, with asc when
                // missing. For example, SortBy "UPDATED" and a null SortOrder give "Updated asc",
                // and "bytes desc" gives "Size desc". Paging is applied after that order.
                qry_blobvm = qry_blobvm.AsPager(request.Skip, request.Take);

                // Retrieve Blob List
                // ================================================================
                var cursor = await qry_blobvm.ToCursorAsync(cancellationToken);

                // Each row's attribute collection is copied into a new dictionary keyed by
                // attribute Key. ToDictionary throws on a repeated key, and the catch turns that
                // into GeneralFailure.
                response.Blobs = cursor
                    .Select(b => new BlobVM()
                    {
                        Id = b.Id,
                        SnapshotId = b.SnapshotId,
                        Name = b.Name,
                        Size = b.Size,
                        Expires = b.Expires,
                        Hashcode = b.Hashcode,
                        Updated = b.Updated,
                        UpdatedBy = b.UpdatedBy,
                        Attributes = b.Attributes.ToDictionary(a => a.Key, a => a.Value)
                    })
                    .ToArray();
            }

            // Query Folder List
            // I valori dell'attributo cwd tra i blob sotto il percorso
            // ================================================================
            var qry_under = FilterByAttributes(_db.Set<Blob>(), (request.Hierarchy ?? "").Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Zip((request.Path ?? "").Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries), (k, v) => new AttributeFilter { Attribute = k, Value = v }).ToArray());
            // qry_under pairs each Hierarchy key with the Path segment at the same position. Zip
            // stops at the shorter list, so Hierarchy "Category/Type" with Path "Books" yields
            // only a Category filter for "Books", with no Operator set. Unlike FilterByPath, it
            // neither looks at BlobId nor requires the cwd key to be absent. The folders are then
            // the distinct non-null values of the cwd attribute on those blobs' current snapshots.
            // For example, if those blobs have Type "Novel" and "Essay", there are two folders.
            var qry_folders = _db.Set<BlobAttribute>()
                .Where(ba => ba.Key == cwd && qry_under.Any(b => b.SnapshotId == ba.SnapshotId))
                .GroupBy(ba => new
                {
                    ba.Key,
                    ba.Value
                })
                .Select(g => new
                {
                    g.Key.Key,
                    g.Key.Value
                })
                .Where(a => a.Value != null);

            // Folder totals are added to the blob total, so Count covers both lists together.
            response.Count += await qry_folders.CountAsync(cancellationToken);
            // As with blobs, Any() runs its own query, and Folders is only filled when at least
            // one distinct value exists.
            if (qry_folders.Any())
            {
                // Pagination Map
                // ================================================================
                Dictionary<string, string> pagination = new Dictionary<string, string>
                {
                    { "name", "Value" },
                };

                // Paginate Query
                // ================================================================
                qry_folders = qry_folders.Sort($"{(pagination.ContainsKey(request.SortBy?.ToLower() ?? "") ? pagination[request.SortBy!.ToLower()] : pagination["name"])} {request.SortOrder ?? "asc"}");
                // Folders can only be sorted by their value. Any SortBy other than "name", for
                // example "bytes", still sorts by Value in the given SortOrder.
                qry_folders = qry_folders.AsPager(request.Skip, request.Take);

                // Retrieve Folder List
                // ================================================================
                response.Folders =
                    (await qry_folders.ToArrayAsync(cancellationToken))
                        .Select(a => new FolderVM()
                        {
                            AttributeKey = a.Key,
                            Name = a.Value
                        })
                        .ToArray();
            }
        }
        catch (Exception e)
        {
            // Every exception, including an OperationCanceledException from the token, is reported
            // as GeneralFailure with the exception message instead of being thrown to the caller.
            response.Status = FileOperationStatus.GeneralFailure;
            response.ErrorMessage = e.Message;
        }
        // The method never throws; callers must inspect Status and ErrorMessage on the returned
        // response.
        return response;
    }
    /// <summary>
    /// Stores new content for a blob. With an empty BlobId it creates the Blob and its first
    /// snapshot. With an existing BlobId it checks existence, deletion and lock, optionally
    /// acquires the lock, and, unless Overwrite is set, first copies the current snapshot so the
    /// old version stays. The steps that follow replace the attribute rows, write the file unless
    /// the hash matches, and save and commit in a single transaction.
    /// </summary>
    public async Task<PushResponse> PushAsync(
        PushRequest request,
        Stream stream,
        IProgress<ProgressEventArgs>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        // On success this object is usually replaced by the Ok result of the deletion and lock
        // checks. That result is then filled with Blob at the end.
        PushResponse response = new PushResponse();
        // The transaction declared inside is disposed when the block is left. Any return before
        // its CommitAsync rolls back what was saved, when this call opened the transaction.
        try
        {
            // Initialize
            // ================================================================
            Blob? blob = null;
            // Stays null when a new blob is being created. It is then set either to a fresh
            // BlobSnapshot or to the copy made by TakeSnapshotAsync.
            BlobSnapshot? snapshot = null;
            // Marks a blob created by this call. A new blob always has its file written, even when
            // a hash is known in advance.
            bool isNewBlob = false;

            // Transaction
            // ================================================================
            await using LocalTransaction transaction = await BeginTransactionAsync(cancellationToken);
            {
                // A non-blank BlobId must refer to an existing blob. An unknown id is answered
                // with NotFound instead of creating a blob with that id.
                if (!string.IsNullOrWhiteSpace(request.BlobId))
                {
                    // Get Blob and Snapshot
                    // Verifica se lo snapshot esiste:
                    // se non esiste, non posso proseguire
                    // l'utente deve prima creare lo snapshot!
                    // se eliminato non posso proseguire, ne verrà creato un altro
                    // se lockato non posso proseguire, a meno che non sia impostato l'identificativo
                    // dell'utente corretto
                    // ================================================================
                    blob = await FindAsync<Blob>(request.BlobId, cancellationToken);
                    // The first of three guards on an existing blob: it must exist, its current
                    // snapshot must not be deleted or expired, and its lock must be free or held
                    // by request.LockId.
                    if (blob is null)
                        return NotFound<PushResponse>();

                    // IsDeletedAsync may mark an expired snapshot as deleted, but only in the
                    // change tracker. The mark reaches the database only if a later SaveChanges in
                    // this call runs.
                    response = await IsDeletedAsync<PushResponse>(request.BlobId, null, cancellationToken);
                    if (!response.Succeeded)
                        return response;

                    // The check passes when the blob has no lock, when its lock has expired, or
                    // when its LockId equals request.LockId.
                    response = await IsLockedAsync<PushResponse>(request.BlobId, request.LockId, cancellationToken);
                    if (!response.Succeeded)
                        return response;

                    // A blob whose SnapshotId names no existing snapshot is reported as not found,
                    // just like a missing blob.
                    snapshot = await FindAsync<BlobSnapshot>(blob.SnapshotId, cancellationToken);
                    if (snapshot is null)
                        return NotFound<PushResponse>();
                }

                // New Object
                // Se il blob non esiste, creiamo un nuovo blob
                // e impostiamo il lockid, ci serve per verificare se
                // ce ne stiamo occupando noi e quindi il lock è valido
                // ================================================================
                if (blob is null)
                {
                    // From here on, the hash comparison further down is bypassed, so the content
                    // is always written to disk.
                    isNewBlob = true;
                    // The caller's lock is stored directly on the new blob. LockTimeout is read as
                    // seconds from local time, for example 60 at 10:00:00 gives a LockEnd of
                    // 10:01:00. No timeout means no LockEnd, and a lock without an end never
                    // expires in IsLockedAsync.
                    _db.Add(blob = new Blob
                    {
                        LockId = request.LockId,
                        LockEnd = request.LockTimeout.HasValue ? DateTime.Now.AddSeconds(request.LockTimeout.Value) : null
                    });
                    // The new blob is saved before its first snapshot: the two records point at
                    // each other, and EF can't insert both in one SaveChanges.
                    await _db.SaveChangesAsync(cancellationToken);

                    // Force Overwrite
                    // In quanto nuovo abbiamo fatto anche override dello
                    // snapshot senza evitarci problemi
                    // ================================================================
                    request.Overwrite = true;
                    // Clearing LockId skips the AcquireLockAsync step below, because the lock was
                    // already written onto the new blob. Overwrite true skips TakeSnapshotAsync,
                    // since there is no earlier version to keep.
                    request.LockId = null;
                    // The request object is changed in place, so a caller reusing it sees
                    // Overwrite true and no lock values afterwards.
                    request.LockTimeout = null;

                    // New Snapshot
                    // Se il blob non esiste, anche lo snapshot non esiste
                    // quindi crea un nuovo snapshot di partenza
                    // ================================================================
                    _db.Add(snapshot = new BlobSnapshot());
                }

                // Verify Intergity
                // ================================================================
                if (snapshot is null)
                    return NotFound<PushResponse>();

                // Check Lock
                // Dopo un eventuale creazione di un nuovo blob e snapshot.
                // Posso quindi verificare se esiste lock e nel caso acquisirlo
                // ================================================================
                if (!string.IsNullOrWhiteSpace(request.LockId))
                {
                    // Acquiring runs on an existing blob that passed the lock check. A missing
                    // timeout becomes 15 seconds, and 0 makes the lock last until Global.MAXDATE.
                    // AcquireLockAsync joins the transaction opened here, so its commit does
                    // nothing and the lock is committed together with the push.
                    AcquireLockResponse acquireLockResponse = await AcquireLockAsync(new()
                    {
                        BlobId = blob.Id,
                        LockId = request.LockId,
                        LockTimeout = request.LockTimeout ?? 15
                    }, cancellationToken);
                    // Only the status and message of a failed lock attempt are passed on, in a new
                    // response.
                    if (!acquireLockResponse.Succeeded)
                        return new PushResponse
                        {
                            ErrorMessage = acquireLockResponse.ErrorMessage,
                            Status = acquireLockResponse.Status
                        };
                }

                // TakeSnapshotAsync moves blob.SnapshotId to a fresh copy: the new values below
                // go to that copy, and the previous snapshot keeps the old version.
                if (!request.Overwrite)
                {
                    // Take Snapshot
                    // Dopo aver verificato che:
                    // - il blob esiste come record (no queries a filesystem)
                    // - il blob è creato (queries a filesystem)
                    // - il lock possa essere modificato (query nel record)
                    // possiamo eseguire il backup del vecchio snapshot e
                    // rimpiazzarlo con il nuovo dopo che il nuovo è stato
                    // scritto su filesystem.
                    // ================================================================
                    TakeSnapshotResponse takeSnapshotResponse = await TakeSnapshotAsync(new()
                    {
                        BlobId = request.BlobId,
                        LockId = request.LockId
                    }, cancellationToken: cancellationToken);
                    // A failed snapshot returns before any attribute or file change. The
                    // transaction is then rolled back on dispose, when this call opened it.
                    if (!takeSnapshotResponse.Succeeded)
                        return new PushResponse
                        {
                            ErrorMessage = takeSnapshotResponse.ErrorMessage,
                            Status = takeSnapshotResponse.Status
                        };
                    // blob is the same tracked instance that TakeSnapshotAsync updated.
                    // blob.SnapshotId therefore now names the copy, and the new values below go to
                    // that copy.
                    snapshot = (await FindAsync<BlobSnapshot>(blob.SnapshotId!, cancellationToken))!;
                }

                // Assign
                // ================================================================
                blob.SnapshotId = snapshot.Id;
                // Both links are set on every push, so a new blob and its first snapshot point at
                // each other before the final save.
                snapshot.BlobId = blob.Id;

                // Assign Basic Properties
                // ================================================================
                snapshot.Name = request.Name!;
                // Expires and Size are copied from the request as given. Size is not measured from
                // the stream; it is the value also passed to WriteContentAsync.
                snapshot.Expires = request.Expires;
                snapshot.Size = request.Size;

                // Attributes
                // Elimino preventivamente gli attributi
                // ================================================================
                await _db.Set<BlobAttribute>()
                    .Where(ba => ba.SnapshotId == snapshot.Id)
                    .ExecuteDeleteAsync(cancellationToken);

                // Assign Basic Attributes
                // ================================================================
                request.Attributes ??= [];
                // The old attribute rows were deleted in the database just above, so after the
                // save the stored set is exactly request.Attributes after these four TryAdd calls.
                // TryAdd keeps a value the caller already supplied for NAME, MIMETYPE, SIZE or
                // EXTENSION; otherwise they are derived. For example, "report.pdf" gives EXTENSION
                // ".pdf" and a MIMETYPE from MimeKit's extension table.
                request.Attributes.TryAdd("NAME", request.Name);
                request.Attributes.TryAdd("MIMETYPE", MimeTypes.GetMimeType(snapshot.Name!));
                request.Attributes.TryAdd("SIZE", $"{snapshot.Size}");
                request.Attributes.TryAdd("EXTENSION", Path.GetExtension(snapshot.Name!));

                // Insert Attributes
                // Li inserisco al database ma non li ripresento al chiamante perché posso
                // accedere a tutti gli attributi tramite l'oggetto file
                // Attributi viene ora facilmente convertito per creare i record
                // ================================================================
                foreach (var a in request.Attributes)
                    _db.Add(new BlobAttribute()
                    {
                        SnapshotId = snapshot.Id,
                        Key = a.Key,
                        Value = a.Value,
                    });

                // Calculate Hashcode
                // Solo se lo stream consente il posizionamento
                // ================================================================
                long? hashcode = null;
                // A seekable stream is hashed before writing. For an existing blob whose snapshot
                // already holds that Hashcode, the file write below is skipped and only the
                // records change. A non-seekable stream can be read only once, so its hash is
                // taken afterwards from the file just written, and its content is always written.
                if (stream.CanSeek)
                    hashcode = await FileHasher.ComputeAsync(stream, default);

                // Compare Hashes
                // ================================================================
                if (!isNewBlob &&
                    hashcode != null &&
                    snapshot.Hashcode == hashcode)
                {
                }
                else
                {
                    // Write Blob
                    // ================================================================
                    using BlobFile file = new BlobFile(session.TenantId ?? "A000", blob.Id, blob.SnapshotId);

                    // Write Attributes
                    // ================================================================
                    await file.WriteAttributesAsync(
                        request.Attributes ?? new Dictionary<string, string>(),
                        cancellationToken);

                    // Write Blob
                    // ================================================================
                    await file.WriteContentAsync(
                        stream,
                        request.Size,
                        progressCallback,
                        cancellationToken);

                    // Calculate Hashcode
                    // ================================================================
                    hashcode ??= await FileHasher.ComputeAsync(await file.GetContentAsStreamAsync(), default);
                }

                // Assign Hashcode
                // ================================================================
                snapshot.Hashcode = hashcode.Value;

                // Save and Commit
                // ================================================================
                await _db.SaveChangesAsync(cancellationToken);
                // The commit follows the file write, so the records are only committed after the
                // content and attribute files were written without an exception. When an outer
                // transaction is open, this commit does nothing and the outer caller commits.
                await transaction.CommitAsync(cancellationToken);
            }

            // Response
            // ================================================================
            response.Blob = new BlobVM
            {
                Id = blob.Id,
                Attributes = request.Attributes,
                Expires = snapshot.Expires,
                Hashcode = snapshot.Hashcode,
                Name = snapshot.Name!,
                Size = snapshot.Size,
                SnapshotId = snapshot.Id,
                Snapshot = blob.Created,
                Updated = blob.Updated,
                UpdatedBy = blob.UpdatedBy
            };
        }
        catch (Exception e)
        {
            // Returns inside the try skip this block. Only exceptions reach it, and the fresh
            // response from the start, or the check result assigned since, gets GeneralFailure.
            response.Status = FileOperationStatus.GeneralFailure;
            response.ErrorMessage = e.Message;
        }
        // The returned Blob lists request.Attributes, which includes the four derived keys added
        // above.
        return response;
    }
    /// <summary>
    /// Produces a JPEG thumbnail of a blob's image content. The whole content is pulled into
    /// memory, scaled to a width of 1024 pixels, and written to the caller's stream.
    /// </summary>
    public async Task<PullResponse> GetThumbnailAsync(
        PullRequest request,
        Stream stream,
        IProgress<ProgressEventArgs>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {

        // Starts empty so the variable exists before the try. It is reassigned first with the raw
        // content and then with the encoded thumbnail.
        byte[] buffer = [];
        PullResponse response = new PullResponse();
        try
        {
            // The full content is buffered here, since the image decoder needs the complete bytes.
            using var source = new MemoryStream();
            // The request is passed unchanged, so SnapshotId and Hashcode have the same effect as
            // in PullAsync.
            response = await PullAsync(request, source, progressCallback, cancellationToken);
            if (!response.Succeeded)
                throw new Exception("Impossibile ottenere il file richiesto.");

            // ToArray copies the stream's whole content regardless of its position, so PullAsync
            // rewinding the stream does not matter here.
            buffer = source.ToArray();

            // ResizeImage always sets the width to 1024. An image narrower than that is scaled up,
            // not left at its size.
            buffer = ResizeImage(buffer, 1024);

            // The whole encoded buffer is written in one call, after which the response from
            // PullAsync, including its BlobVM, is returned.
            await stream.WriteAsync(buffer);
        }
        catch (Exception e)
        {
            response.Status = FileOperationStatus.GeneralFailure;
            response.ErrorMessage = e.Message;
        }

        return response;
    }
    /// <summary>
    /// Copies the content of a blob's current snapshot, or of request.SnapshotId, into the caller's
    /// stream and returns its metadata. The content is skipped when the caller already has it,
    /// shown by a matching Hashcode.
    /// </summary>
    public async Task<PullResponse> PullAsync(
        PullRequest request,
        Stream stream,
        IProgress<ProgressEventArgs>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        // Replaced on success by the Ok result of IsDeletedAsync, which then receives Blob.
        PullResponse response = new PullResponse();
        try
        {

            // Thrown on purpose so that the catch reports the missing id as GeneralFailure with
            // this message.
            if (request.BlobId == null)
                throw new NullReferenceException("Parametro BlobId obbligatorio non impostato");

            // Get Blob and Snapshot
            // Verifica se lo snapshot esiste:
            // se non esiste, non posso proseguire
            // l'utente deve prima creare lo snapshot!
            // se eliminato non posso proseguire, ne verrà creato un altro
            // se lockato non posso proseguire, a meno che non sia impostato l'identificativo
            // dell'utente corretto
            // ================================================================
            Blob? blob = await FindAsync<Blob>(request.BlobId, cancellationToken);
            // Pulling needs no lock: only existence and deletion are checked.
            if (blob is null)
                return NotFound<PullResponse>();

            // This check is always made on the blob's current snapshot, because null is passed as
            // the snapshot. Older snapshots of a blob whose current version is deleted or expired
            // cannot be pulled either.
            response = await IsDeletedAsync<PullResponse>(request.BlobId, null, cancellationToken);
            if (!response.Succeeded)
                return response;

            // request.SnapshotId selects an older version; without it, the current snapshot is
            // read.
            BlobSnapshot? snapshot = await FindAsync<BlobSnapshot>(request.SnapshotId ?? blob.SnapshotId, cancellationToken);
            if (snapshot is null)
                return NotFound<PullResponse>();

            // The requested snapshot's own Deleted mark is checked separately. A deleted older
            // snapshot is refused even when the current one is live. Expiry of the requested
            // snapshot is not checked here.
            if (snapshot.Deleted.HasValue)
                return Deleted<PullResponse>();

            // Write Blob
            // Se l'hashcode è uguale il chiamante ha già il contenuto
            // Se l'hashcode non è impostato, il contenuto viene sempre scritto
            // ================================================================
            if (request.Hashcode is null || request.Hashcode != snapshot.Hashcode)
            {
                using BlobFile file = new BlobFile(session.TenantId ?? "A000", blob.Id, snapshot.Id);

                // Read Blob Content
                // Eseguiamo una lettura attraverso uno stream che ha i byte che facciamo puntare
                // da uno stream fornito dal chiamante.
                // ================================================================
                await file.ReadContentAsync(stream, progressCallback, cancellationToken);

                // Assicurati che i dati siano flushati e riportare
                // stream al primo byte
                await stream.FlushAsync(cancellationToken);
                // Rewinding requires a seekable stream. On a non-seekable stream Seek throws
                // NotSupportedException, which the catch reports as GeneralFailure after the
                // content was already written.
                stream.Seek(0, SeekOrigin.Begin);
                // This step runs only when content was written. When the caller's Hashcode
                // matched, the stream is left untouched but the metadata below is still returned.
                stream.SetLength(stream.Length);
            }

            // Response
            response.Blob = new BlobVM
            {
                Id = blob.Id,
                SnapshotId = snapshot.Id,
                Name = snapshot.Name!,
                Size = snapshot.Size,
                Expires = snapshot.Expires,
                Hashcode = snapshot.Hashcode,
                Updated = blob.Updated,
                UpdatedBy = blob.UpdatedBy,
                Attributes = await _db.Set<BlobAttribute>().Where(a => a.SnapshotId == snapshot.Id).ToDictionaryAsync(a => a.Key, a => a.Value, cancellationToken),
            };
        }
        catch (Exception e)
        {
            response.Status = FileOperationStatus.GeneralFailure;
            response.ErrorMessage = e.Message;
        }

        return response;
    }
    /// <summary>
    /// Deleting is a soft delete: the current snapshot gets a Deleted timestamp, and rows and files
    /// stay in place for RestoreAsync. The per-item work is passed as a delegate to
    /// MultipleOperationAsync.
    /// </summary>
    public async Task<DeleteResponse> DeleteAsync(
        DeleteRequest request,
        CancellationToken cancellationToken = default)
    {
        // The delegate's request and cancellationToken parameters hide the method's own, so the
        // body uses the values handed in by MultipleOperationAsync.
        return await MultipleOperationAsync(request,
            async (request, response, cancellationToken) =>
            {
                // Recupera lo snapshot in essere e impostalo come snapshot della cancellazione
                // Oppure se non c'è vuol dire non esiste più o ha già una cancellazione e di conseguenza lo
                // ignoriamo come non trovato, l'effetto a livello client è comunque uguale, va a buon fine
                // ================================================================
                Blob? blob = await _db.FindAsync<Blob>([request.BlobId!], cancellationToken: cancellationToken);
                // A blob that no longer exists counts as deleted, so the operation succeeds and
                // repeating it is harmless.
                if (blob is null)
                    return DeleteResponse.Ok();

                // Get Last Snapshot or Expiring Snapshot
                // ================================================================
                BlobSnapshot? snapshot = (await FindAsync<BlobSnapshot>(blob.SnapshotId, cancellationToken));
                // A missing current snapshot is also treated as already deleted.
                if (snapshot is null)
                    return DeleteResponse.Ok();

                // Only the blob's current snapshot is marked. Lock and an existing Deleted mark
                // are not checked here, so deleting again moves the timestamp to the new time.
                snapshot.Deleted = DateTime.Now;
                // Saved directly, with no LocalTransaction opened in this method.
                await _db.SaveChangesAsync(cancellationToken);

                return DeleteResponse.Ok();
            },
            cancellationToken);
    }
    /// <summary>
    /// Clears the Deleted mark of the blob's current snapshot, or of request.SnapshotId, provided
    /// the lock allows it.
    /// </summary>
    public async Task<UndeleteResponse> RestoreAsync(
        UndeleteRequest request,
        CancellationToken cancellationToken = default)
    {
        // Replaced first by the lock check result and, on success, by a fresh Ok response.
        UndeleteResponse response = new UndeleteResponse();
        try
        {
            // Initialize
            // ================================================================
            await using LocalTransaction transaction = await BeginTransactionAsync(cancellationToken);
            {
                // The lock is checked before anything else. IsLockedAsync itself answers NotFound
                // for a missing blob. There is no deletion check, since a deleted snapshot is the
                // expected state here.
                response = await IsLockedAsync<UndeleteResponse>(request.BlobId!, request.LockId, cancellationToken);
                if (!response.Succeeded)
                    return response;

                // Get Intestatario e Snapshot
                // ================================================================
                Blob? blob = await FindAsync<Blob>(request.BlobId!, cancellationToken);
                // Kept after the lock check so the blob's SnapshotId can be read for the snapshot
                // lookup below.
                if (blob is null)
                    return NotFound<UndeleteResponse>();

                // Without SnapshotId, the blob's current snapshot is restored, the one DeleteAsync
                // marks.
                BlobSnapshot? snapshot = await FindAsync<BlobSnapshot>(request.SnapshotId ?? blob.SnapshotId, cancellationToken);
                if (snapshot is null)
                    return NotFound<UndeleteResponse>();

                // Assegnazione cancellazione
                // ================================================================
                snapshot.Deleted = null;
                // Expires is not touched. A snapshot whose expiry has passed gets Deleted set
                // again by the next IsDeletedAsync check, so restoring it does not stick.
                await _db.SaveChangesAsync(cancellationToken);
                // Committed only when this call opened the transaction; inside an outer one, the
                // outer caller commits.
                await transaction.CommitAsync(cancellationToken);
            }

            // A fresh Ok response replaces the lock check result once the commit has run.
            response = UndeleteResponse.Ok();
        }
        catch (Exception e)
        {
            // A missing BlobId is not checked up front. A null passed to IsLockedAsync throws
            // there and ends here as GeneralFailure.
            response.Status = FileOperationStatus.GeneralFailure;
            response.ErrorMessage = e.Message;
        }
        return response;
    }
    /// <summary>
    /// Copies the blob's current snapshot, meaning its record, its attributes and its files, into a
    /// new snapshot and makes the copy current. The previous snapshot stays as history, and later
    /// writes go to the copy. PushAsync and UpdateAttributesAsync call this inside their own
    /// transaction.
    /// </summary>
    public async Task<TakeSnapshotResponse> TakeSnapshotAsync(
        TakeSnapshotRequest request,
        IProgress<ProgressEventArgs>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        // Initialize
        // ================================================================
        TakeSnapshotResponse response = new TakeSnapshotResponse();
        // On success the returned response is the Ok result of the lock check, since no later step
        // replaces it.
        try
        {
            // Thrown to reach the catch, which reports the missing id as GeneralFailure.
            if (request.BlobId == null)
                throw new NullReferenceException("Parametro BlobId obbligatorio non impostato");

            // Use Local Transaction
            // ================================================================
            await using LocalTransaction transaction = await BeginTransactionAsync(cancellationToken);
            {
                // Get Blob and Current Snapshot
                // ================================================================
                Blob? blob = await FindAsync<Blob>(request.BlobId, cancellationToken);
                // Each guard below returns before any change, and the transaction rolls back on
                // dispose when this call opened it.
                if (blob is null)
                    return NotFound<TakeSnapshotResponse>();

                // A deleted or expired current snapshot cannot be snapshotted.
                response = await IsDeletedAsync<TakeSnapshotResponse>(request.BlobId, null, cancellationToken);
                if (!response.Succeeded)
                    return response;

                // request.LockId must match the blob's lock unless the lock is free or expired.
                response = await IsLockedAsync<TakeSnapshotResponse>(request.BlobId, request.LockId, cancellationToken);
                if (!response.Succeeded)
                    return response;

                // The snapshot is looked up through the blob's own SnapshotId, so it is always the
                // current one.
                BlobSnapshot? snapshot = await FindAsync<BlobSnapshot>(blob.SnapshotId, cancellationToken);
                if (snapshot is null)
                    return NotFound<TakeSnapshotResponse>();

                // Create new Snapshot
                // Potrebbe non esistere il record snapshot per uno snapshot eliminato ed in attesa
                // di cancellazione definitiva
                // ================================================================
                BlobSnapshot oldSnapshot = snapshot;
                // The attributes are read into memory before the clone is added, so the copy gets
                // the same key/value pairs as its source.
                Dictionary<string, string> attributes = await _db.Set<BlobAttribute>()
                    .Where(a => a.SnapshotId == oldSnapshot.Id)
                    .ToDictionaryAsync(a => a.Key, a => a.Value, cancellationToken);

                // Assign Current Snapshot Properties
                // ================================================================
                _db.Add(snapshot = oldSnapshot.CloneTo<BlobSnapshot, string>(null, s => s.Id, 1));

                // Insert Attributes
                // ================================================================
                snapshot.Attributes = [];
                // Attributes was set to a new empty list just above, so the copy holds exactly
                // these rows, each pointing at the copy's Id. BlobFile.CopyTo then copies the
                // files from the current snapshot to the new one and returns false when it cannot.
                // That case is reported as Locked.
                foreach (var ba in attributes)
                    snapshot.Attributes.Add(new BlobAttribute()
                    {
                        SnapshotId = snapshot.Id,
                        Key = ba.Key,
                        Value = ba.Value
                    });

                // Physically Create new file snapshot
                // Copiamo tutto da vecchio id a nuovo snapshot
                // Mantiene il vecchio snapshot
                // ================================================================
                if (!BlobFile.CopyTo(
                    session.TenantId ?? "A000",
                    blob.Id,
                    blob.SnapshotId,
                    blob.Id,
                    snapshot.Id,
                    false))
                    return Locked<TakeSnapshotResponse>();

                // Update Blob Snapshot
                // ================================================================
                blob.SnapshotId = snapshot.Id;
                // A failed file copy returns before this point. The blob's SnapshotId is then
                // unchanged in the database, and the transaction rolls back when this call opened
                // it.
                await _db.SaveChangesAsync(cancellationToken);
                // Inside PushAsync or UpdateAttributesAsync this commit does nothing, and the
                // caller commits or rolls back everything together.
                await transaction.CommitAsync(cancellationToken);
            }
        }
        catch (Exception e)
        {
            // Cancellation and database errors end up here as GeneralFailure, like any other
            // exception.
            response.Status = FileOperationStatus.GeneralFailure;
            response.ErrorMessage = e.Message;
        }
        return response;
    }
    /// <summary>
    /// Makes an earlier snapshot current again by copying it into a new snapshot. The target
    /// snapshot and the snapshot that was current both stay as they are, so history only grows.
    /// </summary>
    public async Task<RevertSnapshotResponse> RevertSnapshotAsync(
        RevertSnapshotRequest request,
        IProgress<ProgressEventArgs>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        // Initialize
        // ================================================================
        RevertSnapshotResponse response = new RevertSnapshotResponse();
        // Both ids are required and are checked before any transaction is opened.
        try
        {
            // Thrown to land in the catch as GeneralFailure with this message.
            if (request.BlobId == null)
                throw new NullReferenceException("Parametro BlobId obbligatorio non impostato");

            // The snapshot to revert to must be named; there is no default version.
            if (request.SnapshotId == null)
                throw new NullReferenceException("Parametro SnapshotId obbligatorio non impostato");

            // Use Local Transaction
            // ================================================================
            await using LocalTransaction transaction = await BeginTransactionAsync(cancellationToken);
            {
                // Get Blob and Snapshot
                // ================================================================
                Blob? blob = await FindAsync<Blob>(request.BlobId, cancellationToken);
                // The guards below return before any change, and the rolled-back transaction
                // leaves the database as it was.
                if (blob is null)
                    return NotFound<RevertSnapshotResponse>();

                // This checks the blob's current snapshot, not the target. A blob whose current
                // version is deleted or expired cannot be reverted.
                response = await IsDeletedAsync<RevertSnapshotResponse>(request.BlobId, null, cancellationToken);
                if (!response.Succeeded)
                    return response;

                // The target is looked up by id alone, through request.SnapshotId.
                BlobSnapshot? snapshot = await FindAsync<BlobSnapshot>(request.SnapshotId, cancellationToken);
                if (snapshot is null)
                    return NotFound<RevertSnapshotResponse>();
                // A target snapshot marked deleted cannot be brought back this way; RestoreAsync
                // clears the mark instead.
                if (snapshot.Deleted is not null)
                    return Deleted<RevertSnapshotResponse>();

                // Create new Snapshot
                // ================================================================
                BlobSnapshot oldSnapshot = snapshot;
                // The target's attributes are loaded first so that the copy carries the same
                // key/value pairs.
                Dictionary<string, string> attributes = await _db.Set<BlobAttribute>()
                    .Where(a => a.SnapshotId == oldSnapshot.Id)
                    .ToDictionaryAsync(a => a.Key, a => a.Value, cancellationToken);

                // Assign Current Snapshot Properties
                // ================================================================
                _db.Add(snapshot = oldSnapshot.CloneTo<BlobSnapshot, string>(null, s => s.Id, null));

                // Insert Attributes
                // ================================================================
                foreach (var ba in attributes)
                    _db.Add(new BlobAttribute()
                    {
                        SnapshotId = snapshot.Id,
                        Key = ba.Key,
                        Value = ba.Value
                    });

                // Physically Create new file snapshot
                // Copiamo tutto da vecchio id a nuovo snapshot
                // Mantiene il vecchio snapshot
                // ================================================================
                if (!BlobFile.CopyTo(
                    session.TenantId ?? "A000",
                    request.BlobId,
                    request.SnapshotId,
                    request.BlobId,
                    snapshot.Id,
                    false))
                    return Locked<RevertSnapshotResponse>();

                // Update Blob Snapshot
                // ================================================================
                blob.SnapshotId = snapshot.Id;
                // The blob now points at the copy, whose files were copied from the target
                // snapshot's folder.
                await _db.SaveChangesAsync(cancellationToken);
                // Without a token, cancellation no longer interrupts the commit once the save has
                // completed.
                await transaction.CommitAsync();
            }

            // Replaces the Ok result of IsDeletedAsync with a fresh Ok response.
            response = RevertSnapshotResponse.Ok();
        }
        catch (Exception e)
        {
            // As elsewhere, the failure status and message are set on whichever response was
            // assigned last.
            response.Status = FileOperationStatus.GeneralFailure;
            response.ErrorMessage = e.Message;
        }
        return response;
    }
    /// <summary>
    /// Sets or renews a lock on a blob. A blob with no lock, an expired lock, or a lock already
    /// held by the same LockId can be locked. A lock held by another LockId is refused with the
    /// status from IsLockedAsync.
    /// </summary>
    public async Task<AcquireLockResponse> AcquireLockAsync(
        AcquireLockRequest request,
        CancellationToken cancellationToken = default)
    {
        // On success this becomes the Ok result of the lock check, with nothing added to it.
        AcquireLockResponse response = new AcquireLockResponse();
        // Exceptions below, including the two deliberate throws, become GeneralFailure.
        try
        {
            // Initialize
            // ================================================================
            if (request.BlobId == null)
                throw new NullReferenceException("Parametro BlobId obbligatorio non impostato");

            // A lock needs an owner. A null LockId would make the lock look free in IsLockedAsync.
            if (request.LockId == null)
                throw new NullReferenceException("Parametro LockId obbligatorio non impostato");

            // Use Local Transaction
            // ================================================================
            await using LocalTransaction transaction = await BeginTransactionAsync(cancellationToken);
            {
                // Looked up again inside the transaction so that the changes below apply to the
                // tracked instance.
                Blob? blob = await FindAsync<Blob>(request.BlobId!, cancellationToken);
                // A missing blob is reported as not found instead of creating a record for the
                // lock.
                if (blob is null)
                    return NotFound<AcquireLockResponse>();


                // Deleted or expired blobs cannot be locked.
                response = await IsDeletedAsync<AcquireLockResponse>(blob.Id, null, cancellationToken);
                if (!response.Succeeded)
                    return response;

                // Locking again with the same LockId passes this check and only moves LockEnd.
                response = await IsLockedAsync<AcquireLockResponse>(blob.Id, request.LockId, cancellationToken);
                if (!response.Succeeded)
                    return response;

                // Assign Lock
                // ================================================================
                blob.LockId = request.LockId;
                // LockTimeout is in seconds from local time, for example 30 at 10:00:00 gives
                // 10:00:30. 0 means Global.MAXDATE, which IsLockedAsync never sees as expired, and
                // a negative value gives a LockEnd in the past that counts as expired at the next
                // check.
                blob.LockEnd = request.LockTimeout == 0 ? Global.MAXDATE : DateTime.Now.AddSeconds(request.LockTimeout);

                // This save also writes any other pending change in the context, such as the edits
                // of a surrounding PushAsync.
                await _db.SaveChangesAsync(cancellationToken);
                // Inside PushAsync's transaction this does nothing, and the lock is committed with
                // the push.
                await transaction.CommitAsync(cancellationToken);
            }
        }
        catch (Exception e)
        {
            // On failure the lock fields are not saved; a half-set lock is discarded on rollback
            // when this call opened the transaction.
            response.Status = FileOperationStatus.GeneralFailure;
            response.ErrorMessage = e.Message;
        }
        return response;
    }
    /// <summary>
    /// Removes a blob's lock. It succeeds when the caller's LockId matches, or when the lock is
    /// already free or expired. A lock held by another LockId is refused.
    /// </summary>
    public async Task<ReleaseLockResponse> ReleaseLockAsync(
        ReleaseLockRequest request,
        CancellationToken cancellationToken = default)
    {
        // On success the result of the lock check is returned as is.
        ReleaseLockResponse response = new ReleaseLockResponse();
        try
        {
            // LockId is optional here. A null LockId passes only when the blob has no live lock.
            if (request.BlobId == null)
                throw new NullReferenceException("Parametro BlobId obbligatorio non impostato");

            // Use Local Transaction
            // ================================================================
            await using LocalTransaction transaction = await BeginTransactionAsync(cancellationToken);
            {
                // Recupera il blob indipendentemente dal lock
                // ================================================================
                Blob? blob = await FindAsync<Blob>(request.BlobId, cancellationToken);
                // The blob is loaded even when locked, so the lock check below can compare its
                // LockId.
                if (blob is null)
                    return NotFound<ReleaseLockResponse>();

                // Verifica cancellazione
                // ================================================================
                response = await IsDeletedAsync<ReleaseLockResponse>(blob.Id, null, cancellationToken);
                // Locks on deleted or expired blobs cannot be released through this method.
                if (!response.Succeeded)
                    return response;

                // Verifica Lock
                // ================================================================
                response = await IsLockedAsync<ReleaseLockResponse>(blob.Id, request.LockId, cancellationToken);
                // The lock check has already cleared LockId and LockEnd in the tracker when the
                // lock had expired. The lines below then only confirm that state.
                if (!response.Succeeded)
                    return response;

                // Aggiornamento Lock
                // ================================================================
                blob.LockId = null;
                // Both fields are cleared together, matching IsLockedAsync, which treats a null
                // LockId as unlocked and drops LockEnd with it.
                blob.LockEnd = null;

                // Nothing is reached past a failed check, so only a permitted release is saved.
                await _db.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }
        }
        catch (Exception e)
        {
            // Exceptions are reported with their message; the lock stays unchanged when the
            // transaction rolls back.
            response.Status = FileOperationStatus.GeneralFailure;
            response.ErrorMessage = e.Message;
        }
        return response;
    }
    /// <summary>
    /// Replaces the full attribute set of a blob's current snapshot, in the database and in its
    /// attribute file. With TakeSnapshot set, the previous set is first kept in a copy of the
    /// snapshot.
    /// </summary>
    public async Task<UpdateAttributesResponse> UpdateAttributesAsync(
        UpdateAttributesRequest request,
        CancellationToken cancellationToken = default)
    {
        // On success this holds the Ok result of the lock check.
        UpdateAttributesResponse response = new UpdateAttributesResponse();
        // request.Attributes must not be null. Unlike PushAsync, no empty dictionary is supplied,
        // and a null set ends as GeneralFailure.
        try
        {
            // Initialize
            // ================================================================
            if (request.BlobId == null)
                throw new NullReferenceException("Parametro BlobId obbligatorio non impostato");

            // Local Transaction 
            // ================================================================
            await using LocalTransaction transaction = await BeginTransactionAsync(cancellationToken);
            {
                // Take snapshot
                // Gli attributi faranno parte dello snapshot
                // ================================================================
                if (request.TakeSnapshot)
                {
                    // The snapshot joins this transaction. After it, blob.SnapshotId points at the
                    // copy, so the attributes below replace the copy's set and the previous
                    // snapshot keeps the old one.
                    TakeSnapshotResponse takeSnapshotResponse = await TakeSnapshotAsync(new()
                    {
                        BlobId = request.BlobId,
                        LockId = request.LockId
                    }, cancellationToken: cancellationToken);
                    // Clearing the tracker makes the following reads come fresh from the database
                    // within the same transaction. It also keeps the attribute rows that
                    // TakeSnapshotAsync tracked from lingering next to the new ones added below.
                    // The tracker is cleared before checking whether the snapshot succeeded.
                    _db.ChangeTracker.Clear();

                    // A failed snapshot stops the update before any attribute is touched.
                    if (!takeSnapshotResponse.Succeeded)
                        return new UpdateAttributesResponse
                        {
                            ErrorMessage = takeSnapshotResponse.ErrorMessage,
                            Status = takeSnapshotResponse.Status
                        };
                }

                // Verifica Blob
                // ================================================================
                Blob? blob = await FindAsync<Blob>(request.BlobId, cancellationToken);
                // Loaded anew after the tracker was cleared, so the instance below is freshly
                // tracked.
                if (blob is null)
                    return NotFound<UpdateAttributesResponse>();
                
                // Verifica Cancellato
                // ================================================================
                response = await IsDeletedAsync<UpdateAttributesResponse>(blob.Id, null, cancellationToken);
                // Deleted or expired blobs cannot have their attributes changed.
                if (!response.Succeeded)
                    return response;

                // Verifica Lock
                // ================================================================
                response = await IsLockedAsync<UpdateAttributesResponse>(blob.Id, request.LockId, cancellationToken);
                // The caller must hold the lock unless the blob is unlocked or its lock has
                // expired.
                if (!response.Succeeded)
                    return response;

                // Ottieni Snapshot
                // ================================================================
                BlobSnapshot? snapshot = await FindAsync<BlobSnapshot>(blob.SnapshotId, cancellationToken);
                // Always the blob's current snapshot, which is the fresh copy when TakeSnapshot
                // was set.
                if (snapshot is null)
                    return NotFound<UpdateAttributesResponse>();

                // Elimina Attributi
                // Elimino preventivamente gli attributi
                // ================================================================
                await _db.Set<BlobAttribute>()
                    .Where(ba => ba.SnapshotId == snapshot.Id)
                    .ExecuteDeleteAsync(cancellationToken);

                // Update Basic Attributes
                // ================================================================
                request.Attributes["NAME"] = snapshot.Name!;
                // Unlike PushAsync, these four keys are overwritten. Values the caller sends for
                // NAME, MIMETYPE, SIZE or EXTENSION are replaced by ones derived from the
                // snapshot's own Name and Size.
                request.Attributes["MIMETYPE"] = MimeTypes.GetMimeType(snapshot.Name!);
                // Size is written as text through string interpolation, so a null Size becomes an
                // empty string.
                request.Attributes["SIZE"] = $"{snapshot.Size}";
                // Path.GetExtension keeps the leading dot, for example "report.pdf" gives ".pdf",
                // and a name without a dot gives an empty string.
                request.Attributes["EXTENSION"] = Path.GetExtension(snapshot.Name!);

                // Insert Attributes
                // Li inserisco al database ma non li ripresento al chiamante perché posso
                // accedere a tutti gli attributi tramite l'oggetto file
                // Attributi viene ora facilmente convertito per creare i record
                // ================================================================
                _db.AddRange(snapshot.Attributes = request.Attributes
                    .Select(a => new BlobAttribute()
                    {
                        SnapshotId = snapshot.Id,
                        Key = a.Key,
                        Value = a.Value,
                    })
                    .ToCursor());

                // Save and Attach
                // ================================================================
                await _db.SaveChangesAsync(cancellationToken);

                // Write Attributes on File
                // ================================================================
                using BlobFile file = new BlobFile(session.TenantId ?? "A000", blob.Id, snapshot.Id);
                // The attribute file is written after the database save but before the commit. A
                // failure here leaves the saved rows uncommitted, to be rolled back when this call
                // opened the transaction.
                await file.WriteAttributesAsync(request.Attributes, cancellationToken);

                // When another operation opened the transaction, this does nothing, and the outer
                // caller commits.
                await transaction.CommitAsync(cancellationToken);
            }
        }
        catch (Exception e)
        {
            // Any exception, including a null Attributes dictionary, is reported as
            // GeneralFailure.
            response.Status = FileOperationStatus.GeneralFailure;
            response.ErrorMessage = e.Message;
        }
        return response;
    }
    /// <summary>
    /// Removes on-disk snapshot folders that have no matching snapshot record, logging each deleted
    /// entry and counting it in Cleaned. Existence is checked one Id at a time against the
    /// database.
    /// </summary>
    public async Task<CleanResponse> CleanAsync(
        CleanRequest request,
        CancellationToken cancellationToken = default)
    {
        // Initialize
        // ================================================================
        CleanResponse response = new CleanResponse();
        // File deletions are not part of any transaction. When an exception stops the loop,
        // entries removed so far stay removed, and the catch reports GeneralFailure without a
        // count.
        try
        {
            // Continue Verification
            // Facciamo una verifica più approfondita per controllare se vi sono file
            // che non vengono mappati ne sul filesystem ne sul database
            // Eliminiamo anche le cartelle di blobs o snapshot vuote
            // ================================================================
            int count = 0;
            // Snapshot ids found on disk for the tenant arrive in batches, and each batch is
            // checked against the database before its orphans are removed.
            foreach (var batch in BlobFileSystem.GetSnapshotsInChunk(session.TenantId ?? "A000"))
            {
                // Each id in the batch gets its own AnyAsync query. Only those without a snapshot
                // record are kept, collected into a set so that each id is handled once.
                foreach (var snapshotId in await batch.EachAsync(async sid => await _db.Snapshots.AnyAsync(s => s.Id == sid, cancellationToken))
                                              .Where(s => s.Result == false)
                                              .Select(s => s.Item)
                                              .ToHashSetAsync(cancellationToken: cancellationToken))
                    // The entry is the orphan snapshot folder itself, removed with its files.
                    foreach (string item in Directory.EnumerateFileSystemEntries(
                        Path.Combine(BlobFileSystem.Current.RootPath, session.TenantId ?? "A000"),
                        PublicBase32.Encode((snapshotId ?? "").Split('@')),
                        SearchOption.TopDirectoryOnly))
                    {
                        // A matching entry can be a file or a folder. Folders are deleted
                        // recursively, with everything inside them.
                        if (item.IsFile())
                            File.Delete(item);
                        else
                            Directory.Delete(item, true);

                        // Each removed entry is logged with its full path before being counted.
                        await _db.LogAsync(
                            OperationType.Statistic,
                            "cleanRequired",
                            item,
                            "Cleaner Service",
                            cancellationToken);
                        // Counts deleted entries, not snapshot ids. An id whose pattern matched
                        // nothing adds zero.
                        count++;
                    }
            }
            // A fresh Ok response is created only after the whole scan finishes.
            response = CleanResponse.Ok();
            // Cleaned is added to, not set, so it keeps whatever starting value the Ok response
            // carries.
            response.Cleaned += count;
        }
        catch (Exception e)
        {
            response.Status = FileOperationStatus.GeneralFailure;
            response.ErrorMessage = e.Message;
        }
        return response;
    }

    // Utility
    // ================================================================
    private IQueryable<Blob> FilterById(
        IQueryable<Blob> query,
        RetrieveRequest request)
    {
        // With an Id the Id wins over the Hierarchy, which FilterByPath then skips
        if (!string.IsNullOrEmpty(request.Hierarchy) && string.IsNullOrWhiteSpace(request.BlobId))
            return query;

        // Filter by Id
        // ================================================================
        if (string.IsNullOrWhiteSpace(request.BlobId))
            return query;

        // Reached only with a non-blank BlobId; both early returns above leave the query
        // unfiltered when BlobId is blank. For example, Hierarchy "a" with BlobId "" returns
        // everything, Hierarchy null with BlobId "X" keeps only Id "X", and with both set the Id
        // filter wins while FilterByPath adds nothing.
        return query.Where(b => b.Id == request.BlobId);
    }
    /// <summary>
    /// Turns Hierarchy (attribute keys) and Path (values) into equality filters, one per key. For
    /// example, Hierarchy "Category/Type" with Path "Books" gives Category == "Books" and Type
    /// absent, and cwd becomes "Type". With an empty Path, Category is absent and cwd is "Category".
    /// </summary>
    private IQueryable<Blob> FilterByPath(
        IQueryable<Blob> query,
        RetrieveRequest request,
        out string? cwd)
    {
        // cwd must be assigned on every path because it is an out parameter. It stays null on each
        // early return.
        cwd = null;
        // Without a Hierarchy there is no virtual folder level, so no attribute filter is added.
        if (string.IsNullOrEmpty(request.Hierarchy))
            return query;

        // Filter by Id
        // ================================================================
        if (!string.IsNullOrWhiteSpace(request.BlobId))
            return query;

        // Virtual File System
        // ================================================================
        string[] items = request.Hierarchy.Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        // Query Attributi
        // ================================================================
        List<AttributeFilter> filters = new List<AttributeFilter>();
        // Hierarchy can split into no keys, for example " / ". Then no filter is added and cwd
        // stays null.
        if (items.Length > 0)
        {
            // Path segments are trimmed and empty ones dropped, so "Books//" is read the same as
            // "Books".
            string[] attributes = (request.Path ?? "").Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // The loop runs one step past the last Path segment, adding a single absence filter
            // for the level being browsed. Path segments beyond the Hierarchy length are ignored.
            // For example, Hierarchy "A/B/C" with Path "x/y/z/w" gives A == x, B == y and C == z,
            // and cwd stays null.
            for (int i = 0; i < items.Length && i <= attributes.Length; i++)
            {
                // The first key beyond the supplied values is the level being browsed, so it
                // becomes cwd; the keys below it are not filtered.
                if (i == attributes.Length)
                    cwd = items[i];

                // A null Value makes FilterByAttributes require that the key be absent. "=="
                // matches none of the LIKE operators, so the value falls to plain equality.
                filters.Add(new()
                {
                    Attribute = items[i],
                    Operator = "==",
                    Value = (i < attributes.Length) ? attributes[i] : null
                });
            }
        }

        // Applica Ricerca per attributi
        // ================================================================
        query = FilterByAttributes(query, filters.ToArray());
        // The returned query still has to be combined with paging and projection by RetrieveAsync.
        return query;
    }
    /// <summary>
    /// Every filter narrows the query further, so all of them must hold at once. Each is tested
    /// against the attribute rows of the blob's current SnapshotId only, never those of older
    /// snapshots.
    /// </summary>
    private IQueryable<Blob> FilterByAttributes(
        IQueryable<Blob> query,
        params AttributeFilter[] filters)
    {
        // The foreach variable is new on each iteration, so every Where below captures its own
        // filter.
        foreach (var filter in filters)
        {
            // A null Value requires the current snapshot to have no row with that key at all,
            // whatever its value.
            if (filter.Value is null)
            {
                // The subquery stays an IQueryable, so it is translated into the same SQL
                // statement rather than run separately.
                var qry_attributes = _db.Set<BlobAttribute>()
                    .Where(a => a.Key == filter.Attribute);

                // Blob
                // ================================================================
                query = query.Where(b => !qry_attributes.Any(a => a.SnapshotId == b.SnapshotId));
            }
            else
            {
                // Rows are first limited to the filter's key, and the operator then narrows them
                // by value.
                IQueryable<BlobAttribute> qry_attributes = _db.Set<BlobAttribute>()
                    .Where(a => a.Key == filter.Attribute);

                // Blob
                // ================================================================
                switch (filter.Operator)
                {
                    // The value is pasted into a LIKE pattern as is, so a % or _ inside Value acts
                    // as a SQL wildcard.
                    case "StartsWith":
                        qry_attributes = qry_attributes.Where(b =>
                                EF.Functions.Like(b.Value, $"{filter.Value}%"));
                        break;
                    // Matches values ending with Value, for example "%.pdf" for Value ".pdf".
                    case "EndsWith":
                        qry_attributes = qry_attributes.Where(b =>
                                EF.Functions.Like(b.Value, $"%{filter.Value}"));
                        break;
                    // Matches Value anywhere inside the stored text.
                    case "Contains":
                        qry_attributes = qry_attributes.Where(b =>
                                EF.Functions.Like(b.Value, $"%{filter.Value}%"));
                        break;
                    // Covers "==" and any other or null operator: an exact comparison of the
                    // stored value.
                    default:
                        qry_attributes = qry_attributes.Where(b =>
                                b.Value == filter.Value);
                        break;
                }
                // The blob matches when at least one attribute row of its current snapshot passes
                // the key and value test.
                query = query.Where(b => qry_attributes.Any(a => a.SnapshotId == b.SnapshotId));
            }
        }
        // With no filters, the query comes back unchanged.
        return query;
    }
    /// <summary>
    /// Scales an encoded image to the given width, keeping its aspect ratio, and encodes the result
    /// as JPEG.
    /// </summary>
    private byte[] ResizeImage(byte[] buffer, int maxWidth)
    {
        // The input must be a complete encoded image that SkiaSharp can decode. On a failed decode
        // the step below throws, which the caller reports as GeneralFailure.
        using var bitmap = SKBitmap.Decode(buffer);
        // The ratio is height over width, for example 2048×1536 gives 0.75.
        double ratio = (double)bitmap.Height / bitmap.Width;
        // The height is truncated, not rounded. 2048×1536 becomes 1024×768, while 1000×333 gives
        // 340.99 and so 1024×340. A 500×1000 image is enlarged to 1024×2048.
        var imageInfo = new SKImageInfo(maxWidth, (int)(maxWidth * ratio));
        // The resized bitmap is a new object and is disposed separately from the decoded source.
        using var resizedBitmap = bitmap.Resize(imageInfo, SKSamplingOptions.Default);
        using var ms = new MemoryStream();
        // Quality 100 is the highest JPEG quality setting, whatever format the source had.
        resizedBitmap.Encode(ms, SKEncodedImageFormat.Jpeg, 100);

        // The stream's whole content is returned as a new array.
        return ms.ToArray();
    }

    /// <summary>
    /// Copies a chosen snapshot into a new snapshot. It attaches the copy either to the same blob
    /// or to DestinationBlobId, which is created when missing. A destination locked by another
    /// holder is refused; otherwise it inherits the source blob's LockEnd and the request's LockId.
    /// </summary>
    public async Task<CopySnapshotResponse> CopySnapshotAsync(CopySnapshotRequest request, IProgress<ProgressEventArgs>? progressCallback = null, CancellationToken cancellationToken = default)
    {
        // Initialize
        // ================================================================
        var response = new CopySnapshotResponse();
        // On success the response is the result of the last check that passed: the lock check when
        // the destination exists, otherwise the deletion check.
        try
        {
            // Both ids are required. DestinationBlobId is optional and defaults to the source
            // blob.
            if (request.BlobId == null)
                throw new NullReferenceException("Parametro BlobId obbligatorio non impostato");

            // The snapshot to copy must be named explicitly.
            if (request.SnapshotId == null)
                throw new NullReferenceException("Parametro SnapshotId obbligatorio non impostato");

            // Use Local Transaction
            // ================================================================
            await using LocalTransaction transaction = await BeginTransactionAsync(cancellationToken);
            {
                // Get Blob
                // ================================================================
                Blob? blob = await FindAsync<Blob>(request.BlobId, cancellationToken);
                // The source blob must exist even when copying to another blob.
                if (blob is null)
                    return NotFound<CopySnapshotResponse>();

                // Get Snapshot
                // ================================================================
                response = await IsDeletedAsync<CopySnapshotResponse>(request.BlobId, null, cancellationToken);
                // This checks the source blob's current snapshot, not the one being copied.
                if (!response.Succeeded)
                    return response;

                // Check Lock
                // Il blob di destinazione (lo stesso se non indicato), se esiste, non deve
                // essere bloccato da altri
                // ================================================================
                if (await FindAsync<Blob>(request.DestinationBlobId ?? request.BlobId, cancellationToken) is not null)
                {
                    // A missing destination is not checked for a lock, since it is created further
                    // down.
                    response = await IsLockedAsync<CopySnapshotResponse>(request.DestinationBlobId ?? request.BlobId, request.LockId, cancellationToken);
                    if (!response.Succeeded)
                        return response;
                }

                // The snapshot to copy is looked up by id alone.
                BlobSnapshot? snapshot = await FindAsync<BlobSnapshot>(request.SnapshotId, cancellationToken);
                // A missing source snapshot stops the copy before any record or file is created.
                if (snapshot is null)
                    return NotFound<CopySnapshotResponse>();
                // A snapshot marked deleted cannot be copied, even when the blob's current
                // snapshot is live.
                if (snapshot.Deleted is not null)
                    return Deleted<CopySnapshotResponse>();

                // Create new Snapshot
                // Potrebbe non esistere il record snapshot per uno snapshot eliminato ed in attesa
                // di cancellazione definitiva
                // ================================================================
                BlobSnapshot oldSnapshot = snapshot;
                // The attributes are loaded into memory so the copy gets the same key/value pairs.
                Dictionary<string, string> attributes = await _db.Set<BlobAttribute>()
                    .Where(a => a.SnapshotId == oldSnapshot.Id)
                    .ToDictionaryAsync(a => a.Key, a => a.Value, cancellationToken);

                // Assign Current Snapshot Properties
                // ================================================================
                _db.Add(snapshot = oldSnapshot.CloneTo<BlobSnapshot, string>(null, s => s.Id, null));

                // Insert Attributes
                // ================================================================
                foreach (var ba in attributes)
                    snapshot.Attributes.Add(new BlobAttribute()
                    {
                        SnapshotId = snapshot.Id,
                        Key = ba.Key,
                        Value = ba.Value
                    });

                // Physically Create new file snapshot
                // Copiamo tutto da vecchio id a nuovo snapshot
                // Mantiene il vecchio snapshot
                // ================================================================
                if (!BlobFile.CopyTo(
                    session.TenantId ?? "A000",
                    request.BlobId,
                    request.SnapshotId,
                    request.DestinationBlobId ?? request.BlobId,
                    snapshot.Id,
                    false))
                    return Locked<CopySnapshotResponse>();

                // Find & Assign new BlobId
                // ================================================================
                if (request.DestinationBlobId is not null &&
                    request.DestinationBlobId != request.BlobId)
                {
                    // Looked up directly on the context, because a missing destination is expected
                    // here and is created below.
                    Blob? newBlob = await _db.FindAsync<Blob>([request.DestinationBlobId], cancellationToken);
                    if (newBlob is null)
                    {
                        // The new blob takes the caller's id. It is saved at once so that the
                        // snapshot can refer to it before the final save.
                        _db.Add(newBlob = new Blob
                        {
                            Id = request.DestinationBlobId
                        });
                        // Inside the outer transaction, this insert is undone if anything later
                        // fails.
                        await _db.SaveChangesAsync(cancellationToken);
                    }
                    // The destination takes the caller's LockId and the source's LockEnd. A source
                    // without LockEnd gives a lock that never expires.
                    newBlob.LockId = request.LockId;
                    // The destination's lock, checked above, passes to the request's LockId.
                    newBlob.LockEnd = blob.LockEnd;
                    // The copy now belongs to the destination, whose files were written under its
                    // id by CopyTo.
                    snapshot.BlobId = newBlob.Id;

                    // From here on, blob is the destination, so the step below makes the copy its
                    // current snapshot while the source blob keeps its own.
                    blob = newBlob;
                }

                // Update Blob Snapshot
                // ================================================================
                blob.SnapshotId = snapshot.Id;
                // With no destination, or the same id, the source blob itself points at the copy.
                await _db.SaveChangesAsync(cancellationToken);
                // Without a token, the commit runs even if cancellation was requested after the
                // save.
                await transaction.CommitAsync();
            }
        }
        catch (Exception e)
        {
            // Exceptions, including the two deliberate throws, are reported as GeneralFailure.
            response.Status = FileOperationStatus.GeneralFailure;
            response.ErrorMessage = e.Message;
        }
        // The response is returned without the new snapshot id.
        return response;
    }
    /// <summary>
    /// Starts a database transaction only when none is open on the context. Otherwise the open one
    /// is reused and marked as not local. Commit and dispose then do nothing, so a public method
    /// called from another one saves as part of the outer transaction.
    /// </summary>
    private async Task<LocalTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        // Only a transaction begun in this method counts as local.
        bool isLocal = false;
        // The current transaction of the context may have been opened by an outer call of this
        // class or by other code using the same TenantDb.
        var transaction = _db.Database.CurrentTransaction;
        // The check and the begin are not guarded against concurrent calls, so one instance serves
        // one operation at a time.
        if (transaction == null)
        {
            isLocal = true;
            // The new transaction is the one that the owning LocalTransaction commits or rolls
            // back.
            transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
        }

        // Callers use the returned object with await using, so its DisposeAsync runs on every exit
        // path.
        return new LocalTransaction(transaction, isLocal);
    }
    /// <summary>
    /// Loads an entity by its string key, returning the instance that is already tracked when there
    /// is one. The result is always attached, so edits by the caller are saved by the next
    /// SaveChanges.
    /// </summary>
    private async Task<T?> FindAsync<T>(
        string id,
        CancellationToken cancellationToken = default)
        where T : class
    {
        // FindAsync looks in the change tracker first and only then queries the database, so
        // repeated lookups of the same id within one operation return the same object.
        T? element = await _db.FindAsync<T>([id], cancellationToken: cancellationToken);
        // A detached result is attached as unchanged, so only properties changed after this point
        // are saved.
        if (element is not null && _db.Entry(element).State == EntityState.Detached)
            _db.Attach(element);

        // A missing id gives null, and each caller maps that to a NotFound response.
        return element;
    }
    /// <summary>
    /// Reports NotFound, Deleted or Ok for a blob's current snapshot, or for snapshotId when given.
    /// An expired snapshot is treated as deleted.
    /// </summary>
    private async Task<TResult> IsDeletedAsync<TResult>(
        string blobId,
        string? snapshotId = null,
        CancellationToken cancellationToken = default)
        where TResult : BlobResponseBase, new()
    {
        // Verifica esistenza
        // ================================================================
        Blob? blob = await FindAsync<Blob>(blobId, cancellationToken);
        // A missing blob is reported as not found instead of deleted.
        if (blob is null)
            return NotFound<TResult>();

        // Verifica la cancellazione del blob
        // ================================================================
        BlobSnapshot? snapshot = await FindAsync<BlobSnapshot>(snapshotId ?? blob.SnapshotId, cancellationToken);
        // A blob whose SnapshotId names no record is also reported as not found.
        if (snapshot is null)
            return NotFound<TResult>();

        // Times are compared in local time, matching the DateTime.Now values that other methods
        // store in Deleted and LockEnd.
        DateTime now = DateTime.Now;
        // Scadenza ex file
        // Se ha una data di scadenza passata ma non è ancora stato
        // cancellato, lo contrassegna come cancellato
        // ================================================================
        if ((snapshot.Expires ?? DateTime.MaxValue) < now)
            snapshot.Deleted = DateTime.Now;

        // Check esistenza cancellazione
        // ================================================================
        return snapshot.Deleted is null ? Ok<TResult>() : Deleted<TResult>();
    }
    /// <summary>
    /// Reports whether lockId may act on the blob. It passes when the blob has no lock, when its
    /// LockEnd has passed, or when its LockId equals lockId. An expired lock is also cleared on the
    /// tracked blob.
    /// </summary>
    private async Task<TResult> IsLockedAsync<TResult>(
        string blobId,
        string? lockId,
        CancellationToken cancellationToken = default)
        where TResult : BlobResponseBase, new()
    {
        // Check Blob
        // ================================================================
        if (blobId is null)
            throw new NullReferenceException("Parametro blobId obbligatorio non impostato");

        // Check Lock expired
        // ================================================================
        Blob? blob = await FindAsync<Blob>(blobId, cancellationToken);
        // The blob is tracked, so the lock fields cleared below are saved by the caller's next
        // SaveChanges, and are lost if the caller returns first.
        if (blob is null)
            return NotFound<TResult>();

        // Check expired lock
        // ================================================================
        if ((blob.LockEnd ?? DateTime.MaxValue) < DateTime.Now)
            blob.LockId = null;

        // Remove Lock Id and end
        // ================================================================
        if (blob.LockId is null)
            blob.LockEnd = null;

        // A null lockId passes only on an unlocked blob. For example, with LockId "a" and LockEnd
        // 10:00:30, lockId "b" is Locked at 10:00:00 but Ok at 10:01:00.
        return blob.LockId is null || blob.LockId == lockId ? Ok<TResult>() : Locked<TResult>();
    }
    /// <summary>
    /// Wraps a database transaction and remembers whether this call began it. For a joined
    /// transaction, commit, rollback and dispose do nothing, leaving the outer owner in control.
    /// </summary>
    private record LocalTransaction(IDbContextTransaction Transaction, bool IsLocal)
        : IAsyncDisposable
    {
        /// <summary>
        /// Set after a commit or rollback so that disposing does not roll back a transaction that
        /// already ended.
        /// </summary>
        private bool isComplete = false;

        /// <summary>
        /// Runs when the await using block is left, whether by a normal exit, an early return or an
        /// exception.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // A joined transaction stays open for its owner.
            if (!IsLocal) return;
            // Any local transaction not committed is rolled back, which undoes every SaveChanges
            // done since it began.
            if (!isComplete)
                await Transaction.RollbackAsync();
            // Always disposed when local, whether it was committed or rolled back.
            await Transaction.DisposeAsync();
        }

        /// <summary>
        /// Only the owner commits. In nested calls, the outermost method's commit is the one that
        /// counts.
        /// </summary>
        public async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            // Returning without committing leaves the outer transaction open for its owner.
            if (!IsLocal) return;
            // If the commit throws, isComplete stays false, so DisposeAsync attempts a rollback.
            await Transaction.CommitAsync(cancellationToken);
            // Set only after a successful commit.
            isComplete = true;
        }

        /// <summary>
        /// Ends a local transaction early. Afterwards, DisposeAsync only disposes it.
        /// </summary>
        public async Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            // Joined transactions are left to their owner.
            if (!IsLocal) return;
            // The token is passed to the rollback, whereas DisposeAsync rolls back without one.
            await Transaction.RollbackAsync(cancellationToken);
            // Marks the transaction as ended, so disposal does not roll it back a second time.
            isComplete = true;
        }
    }
}
