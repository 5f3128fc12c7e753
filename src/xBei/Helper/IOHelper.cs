/*
 * Deletes a file and reports failure through the return value instead of throwing.
 */
namespace net.xBei.Helper
{
    public static class IOHelper
    {
        /// <summary>
        /// 删除文件，文件已不存在时返回true，暂时无法删除时返回false
        /// </summary>
        public static bool DeleteFile(string path)
        {
            try
            {
                // A file that is already missing counts as success, so repeated calls return true.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only IO and access errors become false; other exception types still propagate.
                return false;
            }
        }
    }
}
