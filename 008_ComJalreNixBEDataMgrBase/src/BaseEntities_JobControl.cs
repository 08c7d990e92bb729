/*
 * Database row shape for one job run, holding its inputs, timing, outcome and links to related
 * rows by Id. JobControlConvert copies it into a JobControl entity and builds new rows from one.
 */
namespace Com.JalreNix.BE.DataMgr.Base
{
    using System;

    public class BaseEntities_JobControl
    {
        public long Id { get; set; }
        public bool IsError { get; set; }
        public DateTime StartUTC { get; set; }
        public string? InParams { get; set; }
        public string? InTarget { get; set; }
        public string? InUser { get; set; }
        public long MyContext_Id { get; set; }
        /// <summary>
        /// JobControlConvert reads a null in these nullable _Id links as 0, while MyContext_Id and
        /// MyScriptProxy_Id are never null.
        /// </summary>
        public long? MyUsedTarget_Id { get; set; }
        public long? MyUsedUserCredentials_Id { get; set; }
        public string? DisplayName { get; set; }
        public string? Comment { get; set; }
        /// <summary>
        /// Created and LastChanged are nullable here, unlike in the config row; JobControlConvert
        /// reads a null as DateTime.MinValue.
        /// </summary>
        public DateTime? Created { get; set; }
        public DateTime? LastChanged { get; set; }
        public int OutRuntime { get; set; }
        public long OutNumErrors { get; set; }
        public string? OutReportString { get; set; }
        public string? OutSerializedPSObjects { get; set; }
        public string? TagNames { get; set; }
        public string? OutMetaReport { get; set; }
        public long MyScriptProxy_Id { get; set; }
        public string? Owner { get; set; }
        public string? OutResultMessage { get; set; }
        public int? RunFlags { get; set; }
        public string? Reason { get; set; }
        public bool? AsyncExec { get; set; }
        public string? OutErrorString { get; set; }
        public string? SRInstance { get; set; }
        public string? SourceIP { get; set; }
        public int? ExecutionSource { get; set; }
        public long? MyQuery_Id { get; set; }
        public long? MyOwner_Id { get; set; }
        public string? OutResultLink { get; set; }
    }
}
