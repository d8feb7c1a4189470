/*
 * Publishes a node user command by handing it to a new Publisher, unless the command's transaction
 * has the distribution type ToNil.
 */
using ArcEngine.ArcCmds.Publish;



namespace ArcEngine.ArcCmds

{

    public sealed class BaseCmd

    {

        public void Publish(NodeUserCmd cmd)

        {

            if (cmd.Tx.DistroType == DistroType.ToNil)

                return;



            var publisher = new Publisher();

            publisher.Process(cmd);

        }

    }

}
