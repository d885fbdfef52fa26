using System.Collections.Generic;

namespace torvaBex
{
    /// <summary>
    /// 공통 유틸 메서드 모음
    /// </summary>
    public static class Util
    {
        #region . SetDic .
        /// <summary>
        /// Dictionary 에 값 설정(key 가 있으면 값 교체, 없으면 추가)
        /// </summary>
        public static void SetDic(Dictionary<string, object> dic, string key, object value)
        {
            if (dic.ContainsKey(key))
                dic[key] = value;
            else
                dic.Add(key, value);
        }
        #endregion
    }
}
