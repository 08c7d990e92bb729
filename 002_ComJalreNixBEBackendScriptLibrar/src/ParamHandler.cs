/*
 * Matches a script's stored parameters against GUIDs requested one at a time, case-insensitively.
 * Each request returns a parameter already handed out, claims a stored one, or creates a new one
 * bound to the script. Claimed parameters move from the pending list to the referenced list, so
 * afterwards the pending list holds the stored parameters nobody asked for.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Com.JalreNix.BE.Backend.ScriptLibrary
{
    public class ParamHandler
    {
        ScriptRef _script;
        List<ScriptParameter> _PRE;
        List<ScriptParameter> _REF;

        public ParamHandler(ScriptRef script)
        {
            _script = script;
            _PRE = script.MyScriptParameters.ToList();
            _REF = new List<ScriptParameter>();
        }

        public ScriptParameter GetScriptParameter(EntityContext ctx, string GUID, out bool isNew)
        {
            // zuerst in den referenzierten suchen
            isNew = false;
            ScriptParameter par = _REF.Where((p) => p.GUID.Equals(GUID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (par != null)
                return par;

            // nochmal in den Parametern suchen
            par = _PRE.Where((p) => p.GUID.Equals(GUID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (par != null)
            {
                // Removing it here means a repeated GUID is found in _REF first, and GetWhatsLeft
                // no longer reports it.
                _PRE.Remove(par);
            }
            else
            {
                // nicht gefunden, neu anlegen
                par = ctx.CreatePrivateEntity<ScriptParameter>();
                par.SetMyScriptSpec(_script);
                par.GUID = GUID;
                isNew = true;
            }

            _REF.Add(par);
            return par;
        }

        public List<ScriptParameter> GetWhatsLeft()
        {
            // This is the live list rather than a copy, so later GetScriptParameter calls still
            // shrink it.
            return _PRE;
        }
    }

}
