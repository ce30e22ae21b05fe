/*
 * Server-side SystemInfo that reports the Server environment. For the default language it uses
 * ConfigTree.ContextLangId when set, then the "CustomerLanguage" setting, then the base default.
 * SetupServerInfo installs a new instance as the current info and returns that call's result.
 */
namespace Torretra.MWS.Server.Core.Information
{
	using Torretra.Core.Services;
	using Torretra.Core.Information;


	public class ServerSystemInfo : SystemInfo
	{
		protected ServerSystemInfo()
		{
		}

		public override EnvironmentState EnvironmentState
		{
			get
			{
				return EnvironmentState.Server;
			}
		}

		public override string DefaultLanguage
		{
			get
			{
                if (Torretra.Core.Configuration.ConfigTree.ContextLangId != null)
                {
                    return Torretra.Core.Configuration.ConfigTree.ContextLangId;
                }
                else
                {
                    object customerLanguage = Torretra.Core.Configuration.ConfigTree.RegAppSetting("CustomerLanguage");
                    return customerLanguage != null ? customerLanguage.ToString() : base.DefaultLanguage;
                }
			}
		}


		public static bool SetupServerInfo()
		{
			return Torretra.Core.Information.SystemInfo.SetupCurrentInfo(new ServerSystemInfo());
		}
	}
}
