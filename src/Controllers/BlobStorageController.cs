using MelviZa.Collections;
using MelviZa.IO;
using MelviZa.Policy;
using MelviZa.Storage;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace MelviZa.API.Controllers
{
    /*---------------------------------------------------------------------------------------------
     * An implementation of an asynchronous binary large object (BLOB) store, that supports organization, concurrency, paging, snapshots, leases and 
     * file / byte-level operations.
     *---------------------------------------------------------------------------------------------
     * EN: The storage allows the management of blobs that are identified by an arbitrary string (such as a device name, path, o other strings), 
     * each identifying a slot of one or more versions of the blob, simog a filesystem (with the ability to accrete new versions as needed). 
     * Each blob can be "locked" (by obtaining a "lease") for a given amount of time, blocking potential incoherent updates/delitions (by third-party actors).
     * The blob storage is optimized for options of versions, such as supporting random access to individual versions with paging and pagination, 
     * and provides "delta" snapshot/snapshot-available operations that do the "What has changed since version X" queries efficient, as only the versions 
     * (newly created) since the the snapshot date/time need to be 
     * IT: Lo storage permette la gestione di blob che sono identificati da una stringa arbitraria (come un nome di dispositivo, percorso, o altre stringe), 
     * ciascuno identifica uno slot di una o piu' versioni del blob, simi ad un filesystem (con l’percorso di aggiungere file specificati quando necessario).
     * Ciascun blob puo' essere "bloccato" (ottenendo una "botta") per una quantita' specifica di tempo, spostando potenziali aggiornamenti/vocizoni incoerenti (da
     * terzo–partecipanti).
     * Il blob storage e' ottimizzato per associazioni di versioni, come sostegno che accede a versioni individuali con percorsi e workflows di paginazione, 
     * e fornisce operazioni di "delta" snapshot/snapshot-disponibilita' che rendono le domande "quello che e' cambiato da X" efficiente, come le versioni (appena create) 
     * dovra' essere basato solo sul concordare con i server
     *---------------------------------------------------------------------------------------------
     * EN: Documentation IT: Documentazione
     * 
     * IT/EN: https://docs.microsoft.com/it-it/rest/api/storageservices/blob-service-rest-api
     * 
     * 
     * https://learn.microsoft.com/it-it/azure/storage/blobs/storage-blob-versioning
     * Blob versioning and point-in-time restore
     * 
    Create Blob
    https://learn.microsoft.com/en-us/rest/api/storageservices/put-blob
    
    Snapshot Blob
    https://learn.microsoft.com/en-us/rest/api/storageservices/snapshot-blob
    
    Copy Blob
    https://learn.microsoft.com/en-us/rest/api/storageservices/copy-blob
    
    Abort Copy Blob
    https://learn.microsoft.com/en-us/rest/api/storageservices/abort-copy-blob
    
    Undelete Blob
    https://learn.microsoft.com/en-us/rest/api/storageservices/undelete-blob
    
    Set Blob Tags
    https://learn.microsoft.com/en-us/rest/api/storageservices/set-blob-tags
    
    Get Blob Tags
    https://learn.microsoft.com/en-us/rest/api/storageservices/get-blob-tags
    
    Find Blobs by Tags
    https://learn.microsoft.com/en-us/rest/api/storageservices/find-blobs-by-tags
    
    Get Blob
    https://learn.microsoft.com/en-us/rest/api/storageservices/get-blob
    
    Get Blob Properties
    https://learn.microsoft.com/en-us/rest/api/storageservices/get-blob-properties
    
    Set Blob Properties
    https://learn.microsoft.com/en-us/rest/api/storageservices/set-blob-properties
    
    Get Blob Metadata
    https://learn.microsoft.com/en-us/rest/api/storageservices/get-blob-metadata
    
    Set Blob Metadata
    https://learn.microsoft.com/en-us/rest/api/storageservices/set-blob-metadata
    
    Delete Blob
    https://learn.microsoft.com/en-us/rest/api/storageservices/delete-blob
    
    Lease Blob
    https://learn.microsoft.com/en-us/rest/api/storageservices/lease-blob
     *
     */

    [ApiController]
    [Route("api/storage/blob")]
    [MelviZaAuthorize]
    public class BlobStorageController : ControllerBase
    {
        #region STATIC ENVIRONMENT

        #endregion

        #region VARIABLES

        /// <summary>
        /// Every endpoint delegates to this storage; the controller only binds input and maps
        /// Succeeded to a status code.
        /// </summary>
        private readonly IBlobStorage documentale;

        #endregion

        #region STRUCTORS

        /// <summary>
        /// Inietta lo storage dei blob (<see cref="IBlobStorage"/>)
        /// </summary>
        /// <param name="documentale">
        /// EN: Blob storage
        /// IT: Storage dei blob
        /// </param>
        public BlobStorageController(IBlobStorage documentale)
        {
            // Failing in the constructor surfaces a missing registration when the controller is
            // created, not at the first storage call.
            this.documentale = documentale ?? throw new System.ArgumentNullException(nameof(documentale));
        }

        #endregion

        #region HTTP METHODS

        /*---------------------------------------------------------------------------------------------
         * Retrieve information about the snapshots, versions, and logs that are available and the space they occupy.
         * The Retrieve Requests operation returns metadata about the blobs, snapshots, and versions in the given version slot.
         *
         * URL: http://localhost:14000/api/storage/blob/retrieve
         *--------------------------------------------------------------------------------------------- 
         * RESPONSE
         * 
         * Il servizio torna una versione serializzata da <see cref="RetrieveResponse"/>
         *---------------------------------------------------------------------------------------------*/

        [HttpPost("retrieve")]
        public async Task<IActionResult> Retrieve(
           [FromBody] RetrieveRequest request)
        {
            var response = await documentale.RetrieveAsync(request);
            if (!response.Succeeded)
            {
                // Unlike the other endpoints, a failure here surfaces as an exception carrying
                // ErrorMessage. It is handled by the pipeline's exception handling, not returned
                // as a 400 with the response body.
                throw new System.Exception(response.ErrorMessage);
            }

            // Ritorna il risultato della richiesta
            return Ok(response);
        }

        /*---------------------------------------------------------------------------------------------
         * The Get Thumbnail operation returns the thumbnail linked to the specified BlobId.
         * 
         * URL: http://localhost:14000/api/storage/blob/get-thumbnail?blobId=1658067259171665408
         *---------------------------------------------------------------------------------------------
         * RESPONSE: binary stream 
         *---------------------------------------------------------------------------------------------*/

        [HttpGet("get-thumbnail")]
        [DisableRequestSizeLimit]
        public async Task<IActionResult> GetThumbnailAsync(
            [FromQuery] string blobId)
        {
            // EN: Receive binary stream.
            // IT: Ricevi l'input binario.
            var stream = new FileStream(
                        Path.Combine(
                            Global.TempFolder,
                            Global.Sys2015()),
                        FileMode.CreateNew,
                        FileAccess.ReadWrite,
                        FileShare.None,
                        4096,
                        FileOptions.DeleteOnClose);

            // The storage writes the thumbnail bytes into the temp file. Only a successful
            // response with a Blob means the file holds content to send.
            var response = await documentale.GetThumbnailAsync(new PullRequest
            {
                BlobId = blobId,
            },
            stream);

            // EN: Respond with an appropriate error if the document is not found.
            // IT: Risponde con un appropriato errore se il documento non è trovati
            if (!response.Succeeded || response.Blob == null)
            {
                // This path returns without a FileStreamResult, so the stream has to be disposed
                // here. That also deletes the temp file, because it was opened with DeleteOnClose.
                await stream.DisposeAsync();
                return NotFound();
            }

            // Rewinds so the response copies the file from its first byte. Without this, whatever
            // the storage wrote before the current position would be skipped.
            stream.Position = 0;
            string mimeType;
            // A thumbnail with no MIMETYPE attribute is served as image/jpeg. The key is looked up
            // exactly as "MIMETYPE".
            if (!response.Blob.Attributes.TryGetValue("MIMETYPE", out mimeType))
            {
                mimeType = "image/jpeg";
            }

            // FileStreamResult disposes the stream after writing the body, and with DeleteOnClose
            // that also deletes the temp file. The final true turns on range processing, so
            // clients can ask for partial content.
            return File(stream, 
                mimeType, 
                response.Blob.Name, 
                true);
        }

        #region PULL

        /*---------------------------------------------------------------------------------------------
         * Pull VERSIONE 01 in caso di risultato Successo 
         *---------------------------------------------------------------------------------------------
         * Response
         *
         * Il servizio torna il contenuto binario del <see cref="Blob"/>
         *--------------------------------------------------------------------------------------------- 
         * URL: http://localhost:14000/api/storage/blob/pull?blobId=1658067259171665408&snapshotId=1658067397471678464
         *-------------------------------------------------------------------------------------------*/

        [HttpGet("pull")]
        [DisableRequestSizeLimit]
        public async Task<IActionResult> PullAsync(
            [FromQuery] string blobId,
            [FromQuery] string? snapshotId,
            [FromQuery] long? hashcode)
        {
            // EN: Receive binary stream.
            // IT: Ricevi l'input binario.
            var stream = new FileStream(
                        Path.Combine(
                            Global.TempFolder,
                            Global.Sys2015()),
                        FileMode.CreateNew,
                        FileAccess.ReadWrite,
                        FileShare.None,
                        4096,
                        FileOptions.DeleteOnClose);

            // snapshotId and hashcode are optional query values and pass through as null when
            // absent.
            var response = await documentale.PullAsync(new PullRequest
            {
                BlobId = blobId,
                SnapshotId = snapshotId,
                Hashcode = hashcode,
            },
            stream);

            // EN: Respond with an appropriate error if the document is not found.
            // IT: Risponde con un appropriato errore se il documento non è trovati
            if (!response.Succeeded || response.Blob == null)
            {
                // The NotFound path returns no file result, so disposing here is what releases the
                // handle and deletes the temp file.
                await stream.DisposeAsync();
                return NotFound();
            }

            // EN: headers to keep track of informations about retrieved blob.
            // IT: Intestazioni per mantenere traccia della informazioni circa il blob recuperato.
            Response.Headers.Append("Blob-Id", new StringValues(response.Blob.Id));
            // These Blob-* headers carry the blob's metadata, because the response body holds only
            // the raw content.
            Response.Headers.Append("Blob-SnapshotId", new StringValues(response.Blob.SnapshotId));
            Response.Headers.Append("Blob-Hashcode", new StringValues($"{response.Blob.Hashcode}"));
            Response.Headers.Append("Blob-Name", new StringValues(response.Blob.Name));
            // Uses the same 14-digit year-to-second pattern that PushAsync parses for EXPIRES, so
            // the value can be sent back unchanged. A blob without an expiry yields a null value
            // here.
            Response.Headers.Append("Blob-Expires", new StringValues(response.Blob.Expires?.ToString("yyyyMMddHHmmss")));
            Response.Headers.Append("Blob-Size", new StringValues($"{response.Blob.Size}"));
            // Updated is formatted directly, without a null check, so it is always present on a
            // found blob.
            Response.Headers.Append("Blob-Updated", new StringValues(response.Blob.Updated.ToString("yyyyMMddHHmmss")));
            Response.Headers.Append("Blob-UpdatedBy", new StringValues(response.Blob.UpdatedBy));
            foreach (var item in response.Blob.Attributes)
            {
                // Each attribute goes out as "Blob-Attributes-{key}", the same shape PushAsync
                // reads back into Attributes. Pulled attributes can therefore be resent as
                // headers, but their keys come back upper-cased.
                Response.Headers.Append($"Blob-Attributes-{item.Key}", new StringValues(item.Value));
            }

            string mimeType;
            if (!response.Blob.Attributes.TryGetValue("MIMETYPE", out mimeType))
            {
                // Without a MIMETYPE attribute the content is served as generic binary, unlike the
                // thumbnail endpoint's image/jpeg fallback.
                mimeType = "application/octet-stream";
            }

            // Once the response is written, the result disposes the stream and the DeleteOnClose
            // temp file goes with it. Range requests are honoured because the last argument is
            // true.
            return File(stream, 
                mimeType, 
                response.Blob.Name, 
                true);
        }

        #endregion 

        #region PUSH

        /*---------------------------------------------------------------------------------------------
         * Push VERSIONE 01 in caso di risultato Successo 
         *---------------------------------------------------------------------------------------------
         * Response
         *
         * 1. Il servizio torna una versione serializzata da <see cref="PushResponse"/>
         *--------------------------------------------------------------------------------------------- 
         * URL: http://localhost:14000/api/storage/blob/push
         *-------------------------------------------------------------------------------------------*/

        [HttpPost("push")]
        [DisableRequestSizeLimit]
        public async Task<IActionResult> PushAsync()
        {
            #region INITIALIZE LOCALS

            // EN: Define the request instance
            // IT: Definisce l'istanza di connessione
            var request = new PushRequest
            {
                Attributes = new Dictionary<string, string>()
            };
            #endregion

            #region BINDING HEADERS

            // EN: Construct a request via the headers just "received", if they're present.
            // IT: Costruire una connessione via le intestazioni appena "ricevuti", se esistono.
            foreach (var item in Request.Headers)
            {
                // HTTP header names are case-insensitive, so upper-casing makes the case labels
                // below match "Blob-Name", "blob-name" or "BLOB-NAME" alike.
                var key = item.Key.ToUpper();
                // StringValues.ToString joins repeated values of the same header with commas. A
                // header sent twice therefore arrives here as one comma-separated string.
                var value = item.Value.ToString();
                // Only headers with the BLOB- prefix are bound; every other header is ignored.
                if (key.StartsWith("BLOB-"))
                {
                    // Splitting on hyphens gives "BLOB-NAME" -> ["BLOB", "NAME"] and
                    // "BLOB-ATTRIBUTES-OWNER" -> ["BLOB", "ATTRIBUTES", "OWNER"]. Empty entries
                    // are dropped, so a header named just "Blob-" leaves a single entry and
                    // values[1] then throws.
                    var values = key.Split('-', 
                        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    switch (values[1])
                    {
                        case "BLOBID":
                            request.BlobId = value;
                            break;
                        case "EXPIRES":
                            // The format string and culture must stay in step with the
                            // Blob-Expires header written by PullAsync.
                            request.Expires = Parse.ToDateTimeExact(value, "yyyyMMddHHmmss", "it-IT");
                            break;
                        case "HASHCODE":
                            request.Hashcode = Parse.ToLong(value, "it-IT");
                            break;
                        case "LOCKID":
                            request.LockId = value;
                            break;
                        case "LOCKTIMEOUT":
                            request.LockTimeout = Parse.ToInt(value, "it-IT");
                            break;
                        case "NAME":
                            request.Name = value;
                            break;
                        case "OVERWRITE":
                            // Only the text "true", in any letter case, sets the flag. Any other
                            // value, including "1" or "yes", sets it to false, and an absent
                            // header leaves it at its default.
                            request.Overwrite = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                            break;
                        case "SIZE":
                            // EN: Size must be arrive.
                            var sint = Parse.ToLong(value, "it-IT");
                            // This check runs only when a Size header is present and fails to
                            // parse. A request without any Size header leaves request.Size at its
                            // default and does not throw.
                            if (sint == null)
                            {
                                throw new System.Exception("Invalid field 'Size'");
                            }
                            request.Size = sint.Value;
                            break;
                        default:
                            // StartsWith also accepts segments such as "ATTRIBUTESX". Requiring at
                            // least three segments keeps values[2] in range.
                            if (values[1].StartsWith("ATTRIBUTES") && values.Length >= 3)
                            {
                                // Only the third hyphen-separated segment becomes the key. Both
                                // "Blob-Attributes-Doc-Type" and "Blob-Attributes-Doc-Kind" map to
                                // "DOC", and Dictionary.Add throws on the second of them. The key
                                // is also stored upper-cased.
                                request.Attributes.Add(values[2], value);
                            }
                            break;
                    }
                }
            }
            #endregion

            #region BINDING STREAM
            // EN: Receive binary stream.
            // IT: Ricevi l'input binario.
            if (!Directory.Exists(Global.TempFolder))
            {
                // Without this check the FileStream below would throw DirectoryNotFoundException
                // on a missing temp folder. CreateDirectory is a no-op when the folder already
                // exists.
                Directory.CreateDirectory(Global.TempFolder);
            }
            // CreateNew throws if a file with that name already exists, so every request depends
            // on Global.Sys2015() giving a name not already in the temp folder. DeleteOnClose
            // removes the file when the using scope ends, including when PushAsync throws, so
            // nothing is left behind in the temp folder.
            using var stream = new FileStream(
                    Path.Combine(
                        Global.TempFolder,
                        Global.Sys2015()),
                        FileMode.CreateNew,
                        FileAccess.ReadWrite,
                        FileShare.None,
                        4096,
                        FileOptions.DeleteOnClose);
            // The whole body is copied to disk before the storage call. PushAsync therefore
            // receives a seekable stream whose length is known, rather than the forward-only
            // request body.
            await Request.Body.StreamToAsync(stream);
            #endregion 

            // The headers are fully bound before this call, so request and stream describe the
            // same upload.
            var response = await documentale.PushAsync(request, stream);

            // A failed push returns 400 with the storage response as the body, so the client still
            // receives its error details.
            return (!response.Succeeded) ?
                    BadRequest(response) :
                    Ok(response);
        }
        #endregion

        #region UPDATE

        /*---------------------------------------------------------------------------------------------
         * Update Attributes of a blob
         *---------------------------------------------------------------------------------------------
         * Response
         * 
         * Il servizio torna una versione serializzata da ServiceResult, se diverso da null ed Errore 
         *-------------------------------------------------------------------------------------------*/

        [HttpPost("update-attributes")]
        public async Task<IActionResult> UpdateAttributesAsync(
           [FromBody] UpdateAttributesRequest request)
        {
            var response = await documentale.UpdateAttributesAsync(request);
            // The same convention applies to all the endpoints below: the storage response is
            // returned as the body with 200 or 400, depending only on Succeeded.
            return (!response.Succeeded) ?
                BadRequest(response) :
                Ok(response);
        }

        #endregion

        #region DELETE

        /*---------------------------------------------------------------------------------------------
         * VERSIONE 01 in caso di risultato Successo
         *---------------------------------------------------------------------------------------------
         *
         * Delete / Undelete Blob
         *
         *
         * DeleteAsync(deletion)
         * https://docs.microsoft.com/it-it/rest/api/storediges/delete-blob 
         * https://learn.microsoft.com/en-us/rest/api/storageservices/blob-API
         * 
         * The Delete Blob operation marks the specified blob or snapshot for deletion. 
         * The blob is later deleted during garbage collection.
         * 
         * Blob soft delete (or softdelete) protects an individual blob, snapshot, or version 
         * from accidental deletes by maintedianing the deleted data in the system for a specified period.During 
         * the retention period, you can restore a soft - deleted object to its state at the time it was deleted.
         * After the retention period has expired, the object is permanently deleted.
         *
         * To delete a blob that has snapshots or versions, you must specify DELETE_SNAPSHOTS_ONLY to delete only the blob's 
         * snapshots and versions and not the blob itself. Or specify DELETE_SNAPSHOTS_AND_VERSIONS to delete 
         * both the blob and all of its snapshots and versions.
         *---------------------------------------------------------------------------------------------
         * Response
         * 
         * Il servizio torna una versione serializzata da ServiceResult, se diverso da null ed Errore 
         *-------------------------------------------------------------------------------------------*/

        [HttpPost("delete")]
        public async Task<IActionResult> DeleteAsync(
           [FromBody] DeleteRequest request)
        {
            var response = await documentale.DeleteAsync(request);
            return (!response.Succeeded) ?
                BadRequest(response) :
                Ok(response);
        }
        #endregion

        #region RESTORE

        /*---------------------------------------------------------------------------------------------
         * VERSIONE 01
         *---------------------------------------------------------------------------------------------
         * Delete / Undelete Blob
         *
         *
         * RestoreAsync(restore)
         * https://docs.microsoft.com/it-it/rest/api/storediges/undelete-blob 
         * https://learn.microsoft.com/en-us/rest/api/storageservices/blob-API
         * 
         * The Undelete Blob operation restores the soft-deleted blob or snapshot 
         * and any associated soft-deleted snapshots.
         *
         * Undeleting a blob restores it and any active snapshots that were deleted 
         * by using the DELETE_SNAPSHOTS_ONLY option.
         * (However, undeleting a blob doesn't recover the snapshots that were deleted 
         * using the DELETE_SNAPSHOTS_AND_VERSIONS option.)
         * For versions, undeleting a version restores it to the active version.
         *---------------------------------------------------------------------------------------------
         * Response
         * 
         * Il servizio torna una versione serializzata da ServiceResult, se diverso da null ed Errore 
         *-------------------------------------------------------------------------------------------*/

        [HttpPost("restore")]
        public async Task<IActionResult> RestoreAsync(
            [FromBody] UndeleteRequest request)
        {
            var response = await documentale.RestoreAsync(request);
            return (!response.Succeeded) ?
                BadRequest(response) :
                Ok(response);
        }
        #endregion

        #region TAKE SNAPSHOT

        /*---------------------------------------------------------------------------------------------
         * VERSIONE 01
         *---------------------------------------------------------------------------------------------
         * Snapshot Blob, Versions
         *
         * TakeSnapshotAsync(snapshot, snapshotBlob)
         * https://docs.microsoft.com/it-it/rest/api/storageservices/snapshot-blob 
         * https://learn.microsoft.com/en-us/rest/api/storageservices/blob-API
         * 
         * The Snapshot Blob operation creates a read-only copy of a blob.
         *
         * A snapshot of a blob is a copy of a blob as it appeared at a moment in time in the past. 
         * A snapshot is identical to the base blob, but it is a read-only version 
         * that is independent of the base blob.
         *---------------------------------------------------------------------------------------------
         * Response
         * 
         * Il servizio torna una versione serializzata da ServiceResult, se diverso da null ed Errore 
         *-------------------------------------------------------------------------------------------*/

        [HttpPost("take-snapshot")]
        public async Task<IActionResult> TakeSnapshotAsync(
          [FromBody] TakeSnapshotRequest request)
        {
            var response = await documentale.TakeSnapshotAsync(request);
            return (!response.Succeeded) ?
                BadRequest(response) :
                Ok(response);
        }
        #endregion

        #region REVERT SNAPSHOT

        /*---------------------------------------------------------------------------------------------
         * VERSIONE 01
         *---------------------------------------------------------------------------------------------
         * Revert Snapshot
         *
         * RevertSnapshotAsync(snapshot, snapshotBlob)
         * 
         * The Revert Snapshot operation brings a blob back to the content of the given snapshot.
         *---------------------------------------------------------------------------------------------
         * Response
         * 
         * Il servizio torna una versione serializzata da ServiceResult, se diverso da null ed Errore 
         *-------------------------------------------------------------------------------------------*/

        [HttpPost("revert-snapshot")]
        public async Task<IActionResult> RevertSnapshotAsync(
           [FromBody] RevertSnapshotRequest request)
        {
            var response = await documentale.RevertSnapshotAsync(request);
            return (!response.Succeeded) ?
                BadRequest(response) :
                Ok(response);
        }
        #endregion

        #region LOCK / RELEASE 

        /*---------------------------------------------------------------------------------------------
         * VERSIONE 01
         *---------------------------------------------------------------------------------------------
         * Lock / Release
         * 
         * AcquireLock(lockId)
         * https://learn.microsoft.com/en-us/rest/api/storageservices/lease-blob
         * 
         * The Lease Blob operation establishes and manages a lock on a blob for write 
         * and delete operations.
         * 
         * VERSIONE 01
         * 
         * ReleaseLockAsync(lockId)
         * https://learn.microsoft.com/en-us/rest/api/storageservices/lease-blob
         * 
         * The Lease Blob operation establishes and manages a lock on a blob for write 
         * and delete operations.
         *---------------------------------------------------------------------------------------------
         * Response
         * 
         * Il servizio torna una versione serializzata da ServiceResult, se diverso da null ed Errore 
         *-------------------------------------------------------------------------------------------*/

        [HttpPost("acquire-lock")]
        public async Task<IActionResult> AcquireLockAsync(
            [FromBody] AcquireLockRequest request)
        {
            var response = await documentale.AcquireLockAsync(request);
            return (!response.Succeeded) ?
                BadRequest(response) :
                Ok(response);
        }

        [HttpPost("release-lock")]
        public async Task<IActionResult> ReleaseLockAsync(
            [FromBody] ReleaseLockRequest request)
        {
            var response = await documentale.ReleaseLockAsync(request);
            return (!response.Succeeded) ?
                BadRequest(response) :
                Ok(response);
        }
        #endregion

        #region CLEAN

        [HttpPost("clean")]
        public async Task<IActionResult> CleanAsync(
         [FromBody] CleanRequest request)
        {
            var response = await documentale.CleanAsync(request);
            return (!response.Succeeded) ?
                BadRequest(response) :
                Ok(response);
        }
        #endregion


        #endregion
    }
}
