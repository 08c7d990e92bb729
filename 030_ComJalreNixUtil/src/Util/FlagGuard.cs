/*
 * Marks a shared GuardedFlag true while a FlagGuard is alive and false again on Dispose, so other
 * code can test whether the guarded section is active.
 */
using System;

namespace Com.JalreNix.Util.Util {
    public class FlagGuard : SectionGuard {
        private GuardedFlag _flag;

        public FlagGuard(GuardedFlag flag) {
            _flag = flag;
            _flag.Flag = true;
        }

        protected override void LeaveNotify(TimeSpan span) {
            _flag.Flag = false;
        }
    }

    public class GuardedFlag {
        public bool Flag;

        public GuardedFlag(bool flag = false) {
            Flag = flag;
        }
    }
}
