/*
 * Switches SimpleRestClient's shared request and response logging between the runtime feedback
 * channel and the plain Util log for every caller at once.
 */
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.RestClient;

namespace Com.JalreNix.Util.RestClient.CredStore {
    public class CredSvrHelper {
        public static void SetCmdLogging(bool set = true) {
            SimpleRestClient._DO_CMDLOG = set;
        }
    }
}
