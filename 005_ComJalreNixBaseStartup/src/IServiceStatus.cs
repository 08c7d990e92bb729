/*
 * Abstract base that keeps a cancellation token source given by a subclass and exposes its token;
 * subclasses define cancellation attempts and error handling.
 */
using System.Threading;
namespace Com.JalreNix.Base.Startup {
    public abstract class IServiceStatus {
        private CancellationTokenSource _CancelService;

        public abstract void TryCancelService();
        public abstract void ErrorOccured();

        protected IServiceStatus(CancellationTokenSource cancelTokenSrc) {
            _CancelService = cancelTokenSrc;
        }

        public CancellationToken CancelServiceToken => _CancelService.Token;
    }
}
