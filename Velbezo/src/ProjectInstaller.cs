/*
 * Lets install tools, which find this class through RunInstaller(true), register Service.SvcName
 * as a Windows service running under LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Velbezo
{
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		public ProjectInstaller()
		{
			Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
			Installers.Add(new ServiceInstaller { ServiceName = Service.SvcName });
		}
	}
}
