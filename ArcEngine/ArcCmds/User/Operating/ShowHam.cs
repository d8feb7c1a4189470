/*
 * Looks up the callsign given as the third token in the callbook reached through the requester's
 * object manager. It returns every description line, or a not-found line. A wrong token count or
 * any exception adds an error line and passes control to the show ham help, which publishes.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcInterfaces;
using ArcShared;

namespace ArcEngine.ArcCmds.User.Operating
{
	public sealed class ShowHam : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
				if (cmd.Rx.Split.Length == 3)
				{
					cmd.Tx.DistroType = DistroType.ToRequester;
					
					CallbookData callbook = cmd.Requester.Om.CallbookSearch(cmd.Rx.Split[2]);

					if (callbook != null)
					{
						System.Collections.ObjectModel.Collection<string> results = callbook.GetFullDescription();
						foreach (string result in results)
						{
							cmd.Tx.Msg.Add(result);
						}
					}
					else
					{
						cmd.Tx.Msg.Add("Callsign not found.");
					}

					Publisher pubNew = new Publisher();
					pubNew.Process(cmd);
					return;
				}
				
				OnError(cmd);
			}
			catch (Exception)
			{
				OnError(cmd);
			}
		}

		#endregion

		private static void OnError(NodeUserCmd cmd)
		{
			cmd.Tx.Msg.Add("Error processing Show Ham command: " + cmd.Rx.Msg);

			ShowHamHelp sh = new ShowHamHelp();
			sh.Exec(cmd);
		}
	}
}
