using System.IO;
using System.IO.Compression;

namespace torvaBex
{
    /// <summary>
    /// 압축 관련 메서드 모음
    /// </summary>
    public static class ZipUtil
    {
        #region . Decompress .
        /// <summary>
        /// gz 파일을 dir 에 압축 해제(파일명은 .gz 를 뺀 이름)
        /// </summary>
        /// <returns>압축 해제된 파일의 전체 경로</returns>
        public static string Decompress(string gzFilePath, string dir)
        {
            string dstFilePath = Path.Combine(dir, Path.GetFileNameWithoutExtension(gzFilePath));
            using (FileStream src = File.OpenRead(gzFilePath))
            using (GZipStream gz = new GZipStream(src, CompressionMode.Decompress))
            using (FileStream dst = File.Create(dstFilePath))
            {
                gz.CopyTo(dst);
            }
            return dstFilePath;
        }
        #endregion
    }
}
