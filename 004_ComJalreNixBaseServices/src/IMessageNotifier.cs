/*
 * Declares sending a job result to several recipients, optionally detailed, with optional result
 * HTML.
 */
using Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.Base.Services
{
    public interface IMessageNotifier
    {
        bool Notify(string[] to, string subject, JobControl jobresult, bool detailed, string resultHtml = null);
    }
}
