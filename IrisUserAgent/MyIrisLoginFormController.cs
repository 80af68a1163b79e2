/*
 * Lazily creates one shared IrisLoginFormController and keeps it in a static field, so every read
 * of Current returns the same instance; Initialize builds it only when none exists yet.
 */
using IrisUserAgent.Iris;

namespace IrisUserAgent
{
    // using singleton pattern because..you only need one.
    public class MyIrisLoginFormController
    {
        private static IrisLoginFormController _irisLoginFormController;

        public static void Initialize()
        {
            if (_irisLoginFormController == null) {
                _irisLoginFormController = new IrisLoginFormController();
            }
        }

        public static IrisLoginFormController Current
        {
            get {
                if (_irisLoginFormController == null) {
                    Initialize();
                }
                return _irisLoginFormController;
            }
        }

    }
}
