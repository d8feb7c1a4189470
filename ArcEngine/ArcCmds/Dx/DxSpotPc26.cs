/*
 * Sealed DX spot command on the shared base; its Exec returns without touching the command.
 */
using System.Reflection;
using ArcShared;
using log4net;

namespace ArcEngine.ArcCmds.Dx
{
	public sealed class DxSpotPc26 : DxSpotBase, IArcCmd
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public void Exec(NodeUserCmd cmd)
		{
		}
	}
}
