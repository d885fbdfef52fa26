namespace torvaBex.Properties
{
    using System;

    /// <summary>
    /// 프로그램 리소스(Properties/Resources.resx) 접근 클래스
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                    resourceMan = new global::System.Resources.ResourceManager("torvaBex.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        /// <summary>
        /// 프로그램 아이콘
        /// </summary>
        internal static System.Drawing.Icon melteTo
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("melteTo"); }
        }
    }
}
