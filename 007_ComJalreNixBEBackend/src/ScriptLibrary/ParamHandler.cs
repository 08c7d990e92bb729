using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using System.Collections.Generic;
using System.Linq;

namespace Com.JalreNix.BE.Backend.ScriptLibrary
{
    public class ParamHandler
    {
        private readonly ScriptRef _script;
        /// <summary>
        /// _PRE holds stored parameters not yet matched, and _REF those already matched in this
        /// run.
        /// </summary>
        private List<ScriptParameter> _PRE;
        private List<ScriptParameter> _REF;

        public ParamHandler(ScriptRef script)
        {
            _script = script;
            _PRE = script.MyScriptParameters.ToList();
            _REF = new List<ScriptParameter>();
        }

        /// <summary>
        /// Try to find a ScriptParameter by GUID. 
        /// First it looks into the already hit parameter list.
        /// Next it looks if there is still a parameter with that GUID in the handler.
        /// Finally a new parameter is created.
        /// </summary>
        public ScriptParameter GetScriptParameter(EntityContext ctx, string GUID, out bool isNew)
        {
            isNew = false;
            // A GUID already matched returns the same parameter, so duplicates in the source
            // neither create a second one nor count as new.
            ScriptParameter sp = _REF.Where(p => p.GUID.Equals(GUID, System.StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (sp != null)
            {
                // nothing to do, already hit
            }
            else
            {
                // check if param already exists
                sp = _PRE.Where(p => p.GUID.Equals(GUID, System.StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (sp != null)
                {
                    // A matched parameter leaves _PRE, so at the end _PRE holds only those the
                    // source no longer names.
                    _PRE.Remove(sp);
                }
                else
                {
                    // create new param
                    sp = ctx.CreatePrivateEntity<ScriptParameter>();
                    sp.SetMyScriptSpec(_script);
                    sp.GUID = GUID;
                    isNew = true;
                }
                _REF.Add(sp);
            }

            return sp;
        }

        /// <summary>
        /// Returns the not touched ScriptParameters.
        /// </summary>
        public List<ScriptParameter> GetWhatsLeft()
        {
            // This is the live list, so it is only meaningful once all parameters have been
            // requested.
            return _PRE;
        }
    }
}
