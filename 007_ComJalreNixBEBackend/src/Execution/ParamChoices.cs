using System;

using Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.BE.Backend.Execution
{
    /// <summary>
    /// Hands the output lists of a job whose action fills a SelectionChoice on to the owner of the
    /// choice files (the query handler's SetChoice: values and displays, one per line).
    /// </summary>
    public class ParamChoices
    {
        private readonly Action<SelectionChoice, string, string> _setChoice;

        public ParamChoices(Action<SelectionChoice, string, string> setChoice)
        {
            _setChoice = setChoice ?? throw new ArgumentNullException(nameof(setChoice));
        }

        public void SetChoice(SelectionChoice choice, string values, string displays)
        {
            _setChoice(choice, values, displays);
        }
    }
}
