// Stand-in for the software protection server's client (ProSrvLib), a licence check that can't be
// had here. It always refuses: Ping() throws. No setting, key or build switch makes it pass.
using System;

namespace ProSrvLib
{
	public class ProtectionClass
	{
		public void Ping()
		{
			throw new InvalidOperationException("Software protection server is not available.");
		}
	}
}
