// Plain stand-in for the UI module Dorlevex.GisGkhUI.dll (another product, not to be had here):
// the launcher finds UIStarter.StartUI in it and hands over the arguments and its logger.
using log4net;

namespace Dorlevex.GisGkhUI
{
    public class UIStarter
    {
        public int StartUI(string[] args, ILog logger)
        {
            logger.Info("Stand-in UI module started with arguments: " + string.Join(" ", args));
            return 0;
        }
    }
}
