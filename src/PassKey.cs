namespace torvaBex
{
	/// <summary>
	/// Key names shared with loaded forms through passData, where lookups ignore case. Forms must
	/// use these exact strings.
	/// </summary>
	class PassKey
	{
		/// <summary>
		/// Site에서 넘겨줄 key
		/// </summary>
		public static string RootPath = "RootPath";

		/// <summary>
		/// <para>Main 화면에서 재구동을 위해 전달하는 key</para>
		/// <para>재구동 하려면 이 값을 세팅해줘야 한다.</para>
		/// </summary>
		public static string ReloadMain = "ReloadMain";

		/// <summary>
		/// <para>사용할 Update Web Url. 빈값이거나 null 이라면 메인의 SiteInfo.config를 통해서 다시 받는다.</para>
		/// </summary>
		public static string UpdateServerUrl = "UpdateServerUrl";

		/// <summary>
		/// <para>사용할 메인웹서비스 URL</para>
		/// </summary>
		public static string WebServiceUrl = "WebServiceUrl";

		/// <summary>
		/// <para>로그인 전 입력한 개발 담당자 이름</para>
		/// </summary>
		public static string DeveloperName = "DeveloperName";

		public static string BizLogicProcess = "BizLogicProcess";

	}
}
