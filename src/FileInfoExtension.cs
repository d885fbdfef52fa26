using System;
using System.Data;
using System.IO;

namespace torvaBex
{
    /// <summary>
    /// FileInfo 확장 메서드 모음
    /// </summary>
    public static class FileInfoExtension
    {
        #region . IsFileSame .
        /// <summary>
        /// 로컬 파일이 RecentFileList 행의 버전인지 여부(최종 수정 시간이 DateTimeLastModified 와 같으면 같은 파일)
        /// </summary>
        public static bool IsFileSame(this FileInfo fi, DataRow rowFile)
        {
            return fi.LastWriteTime == DateTime.Parse(rowFile["DateTimeLastModified"].ToString());
        }
        #endregion
    }
}
