/*
 * Saves a phone number, given as the fourth and last token, in the requester's station settings,
 * writes the user into the user cache and confirms. Any other token count, or an exception, gives
 * an error line followed by the phone help.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared;

namespace ArcEngine.ArcCmds.User.Station
{
	public sealed class SetStationPhone : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
                // The value is stored as typed, with no case change or format check.
                if (cmd.Rx.Split.Length == 4)
                {
                    cmd.Tx.DistroType = DistroType.ToRequester;

                    string phone = cmd.Rx.Split[3];

                    cmd.Requester.Cfg.Station.Phone = phone;
                    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                    cmd.Tx.Msg.Add("Phone set to: " + phone);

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
			cmd.Tx.Msg.Add("Error processing Set Station Phone command: " + cmd.Rx.Msg);

			SetStationPhoneHelp dx = new SetStationPhoneHelp();
			dx.Exec(cmd);
		}
	}
}
