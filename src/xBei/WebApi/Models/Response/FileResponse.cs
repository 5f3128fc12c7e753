/*
 * Produces file downloads for MVC actions. The static Create overloads build framework file
 * results with range support from a path, a byte array or a stream. An instance is itself an
 * action result: it writes a file from disk as an attachment and then deletes that file in the
 * background.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace net.xBei.WebApi.Models.Response
{
    public class FileResponse : IActionResult
    {
        public string FileName { get; }
        public string ContentType { get; }
        /// <summary>
        /// Path of the file streamed by ExecuteResultAsync; this file is deleted once the response
        /// has been written.
        /// </summary>
        private readonly string file;
        public FileResponse(string file, string contentType, string fileName)
        {
            this.file = file;
            this.ContentType = contentType;
            this.FileName = fileName;
        }
        public static IActionResult Create(string file, string contentType, string fileName)
        {
            // The FileStream opened here is handed to the result, which writes from it and
            // disposes it.
            return new FileStreamResult(File.OpenRead(file), contentType)
            {
                FileDownloadName = fileName,
                EnableRangeProcessing = true
            };
        }

        public static IActionResult Create(byte[] buffer, string contentType, string fileName)
        {
            return new FileContentResult(buffer, contentType)
            {
                FileDownloadName = fileName,
                EnableRangeProcessing = true
            };
        }

        public static IActionResult Create(Stream stream, string contentType, string fileName)
        {
            return new FileStreamResult(stream, contentType)
            {
                FileDownloadName = fileName,
                EnableRangeProcessing = true
            };
        }
        public async Task ExecuteResultAsync(ActionContext context)
        {
            context.HttpContext.Response.StatusCode = StatusCodes.Status200OK;
            context.HttpContext.Response.ContentType = ContentType;
            // The name is percent-escaped for both the plain filename and the RFC 5987 filename*
            // parameter, so "a b.txt" is sent as "a%20b.txt".
            context.HttpContext.Response.Headers.Add("Content-Disposition", "attachment; filename=\"" + Uri.EscapeDataString(FileName) + "\"; filename*=UTF-8''" + Uri.EscapeDataString(FileName));
            try
            {
                using (FileStream fileStream = File.OpenRead(this.file))
                {
                    await fileStream.CopyToAsync(context.HttpContext.Response.Body);
                }
            }
            finally
            {
                // Deletion runs after the copy, also when it fails, and is retried every 100 ms for
                // as long as DeleteFile returns false; it never gives up.
                TaskRun(async (string tmpFile) =>
                {
                    while (!net.xBei.Helper.IOHelper.DeleteFile(tmpFile))
                    {
                        await Task.Delay(100);
                    }
                }, this.file);
            }
        }

        /// <summary>
        /// Starts the action on the thread pool without awaiting it, so the response completes
        /// while the deletion loop keeps retrying.
        /// </summary>
        private static void TaskRun(Func<string, Task> action, string tmpFile)
        {
            _ = Task.Run(async () => await action.Invoke(tmpFile));
        }
    }
}
