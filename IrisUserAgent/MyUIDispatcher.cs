/*
 * Records the Dispatcher of the thread that first calls Initialize or Current and returns it from
 * then on; CurrentDispatcher creates one for that thread if it has none, so the first caller
 * decides.
 */
using System.Windows.Threading;

namespace IrisUserAgent
{
    // using singleton pattern because..why not?
    public class MyUIDispatcher
    {
        private static Dispatcher _dispatcher;

        public static void Initialize()
        {
            if (_dispatcher == null) {
                _dispatcher = Dispatcher.CurrentDispatcher;
            }
        }

        public static Dispatcher Current
        {
            get {
                if (_dispatcher == null) {
                    Initialize();
                }
                return _dispatcher;
            }
        }
    }
}
