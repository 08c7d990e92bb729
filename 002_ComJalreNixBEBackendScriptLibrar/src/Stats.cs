/*
 * Counts newly added scripts, parameters, modules and proxies and removed parameters, and holds an
 * error text, with totals summed from the counters.
 */
namespace Com.JalreNix.BE.Backend.ScriptLibrary {
    public class Stats {
        public int NewPSScriptNum { get; set; }
        public int NewSParamNum { get; set; }
        public int NewModuleNum { get; set; }
        public int NewCmdletNum { get; set; }
        public int NewCParamNum { get; set; }
        public int NewFunctionNum { get; set; }
        public int NewFParamNum { get; set; }
        public int NewProxyNum { get; set; }
        public int RemovedParamNum { get; set; }

        public string Error { get; set; }

        /// <summary>
        /// Error starts as "", so only a non-empty message counts as an error; null does not.
        /// </summary>
        public bool IsError() {
            return !string.IsNullOrEmpty(Error);
        }

        public int NewParamNum {
            get { return NewSParamNum + NewCParamNum + NewFParamNum; }
        }

        public int NewScriptNum {
            get { return NewPSScriptNum + NewCmdletNum + NewFunctionNum; }
        }
        
        public bool IsNew() {
            // NewModuleNum is left out of this sum, so new modules alone keep IsNew false; e.g. 1
            // cmdlet plus 2 function parameters gives 3, so true.
            return NewScriptNum+NewParamNum+NewProxyNum+RemovedParamNum>0;
        }

        public Stats() {
            Error = "";
            NewPSScriptNum=0;
            NewSParamNum = 0;
            NewModuleNum = 0;
            NewCmdletNum = 0;
            NewCParamNum = 0;
            NewFunctionNum = 0;
            NewFParamNum = 0;
            NewProxyNum = 0;
            RemovedParamNum = 0;
        }

    }
}
