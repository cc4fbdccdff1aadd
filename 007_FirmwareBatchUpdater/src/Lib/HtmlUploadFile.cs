/*
 * Loads a file into memory once and posts it as multipart form data as often as needed. Each post
 * is tracked so disposal waits for all of them before dropping the bytes. TryOpenFile is the only
 * way to create an instance. The content type comes from the file name's extension through
 * MimeMapping.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace FirmwareBatchUpdater.Lib
{
    public class HtmlUploadFile : IDisposable {
        public string Path { get; }
        public string FileName { get; }
        public MediaTypeHeaderValue MimeType { get; }

        private byte[] Bytes;
        private ByteArrayContent _HtmlBytes;
        public ByteArrayContent HtmlBytes => IsDisposed ? null : _HtmlBytes;

        /// <summary>
        /// Every post is queued so disposal can wait for them before the file's bytes are
        /// released.
        /// </summary>
        private readonly ConcurrentQueue<Task> Uploads = new ConcurrentQueue<Task>();
        /// <summary>
        /// Reads the whole file and may throw, which TryOpenFile turns into false.
        /// </summary>
        private HtmlUploadFile (string path) {
            Path = path;
            FileName = System.IO.Path.GetFileName(path);
            MimeType = MediaTypeHeaderValue.Parse(MimeMapping.GetMimeMapping(FileName));
            Bytes = System.IO.File.ReadAllBytes(path);
            _HtmlBytes = new ByteArrayContent(Bytes);
            _HtmlBytes.Headers.ContentType = MimeType;
        }

        /// <summary>
        /// Returns false with a null file when the path is missing or when reading the file or its
        /// type throws.
        /// </summary>
        public static bool TryOpenFile (string path, out HtmlUploadFile file) {
            file = null;
            if ( !System.IO.File.Exists(path) ) {
                return false;
            }

            try {
                file = new HtmlUploadFile(path);
                return true;
            } catch ( Exception ) {
                return false;
            }
        }

        public async Task<HttpResponseMessage> PostAsync (HttpClient client, string url, string name, CancellationToken? cancellationToken = null) {
            var result = InternalPostAsync(client, url, name, cancellationToken ?? CancellationToken.None);
            // The task is queued before it is awaited, so a Dispose made while it is in flight
            // still waits for it.
            Uploads.Enqueue(result);
            return await result.ConfigureAwait(false);
        }

        private async Task<HttpResponseMessage> InternalPostAsync (HttpClient client, string url, string name, CancellationToken cancellationToken) {
            // Each post wraps the bytes in content of its own, as disposing the form disposes it.
            using ( var content = new MultipartFormDataContent {
                { new ByteArrayContent(Bytes) { Headers = { ContentType = MimeType } }, name, FileName },
            }) {
                // Clears the encoded filename* parameter, so the part header carries only the
                // plain filename.
                content.First().Headers.ContentDisposition.FileNameStar = null;
                return await client.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
            }
        }

        public bool IsDisposed => _IsDisposed != 0;
        private int _IsDisposed = 0;
        protected virtual async void Dispose (bool disposing) {
            // Interlocked.Exchange lets only the first call proceed. IsDisposed is true at once,
            // so HtmlBytes returns null while uploads are still awaited. Since the method is async
            // void, Dispose() returns before the bytes are released.
            if ( 0 == Interlocked.Exchange(ref _IsDisposed, -1) ) {
                if ( disposing ) {
                    // Pending uploads are awaited first and their failures ignored, since they
                    // still read the bytes.
                    while ( Uploads.TryDequeue(out var result) ) {
                        try {
                            await result.ConfigureAwait(false);
                        } catch ( Exception ) {
                        }
                    }

                    _HtmlBytes?.Dispose();
                    _HtmlBytes = null;
                    Bytes = null;

                    System.GC.Collect();
                }
            }
        }

        public void Dispose () {
            Dispose(true);
        }
    }
}
