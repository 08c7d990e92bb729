/*
 * Database row shape for one application configuration entry, read and written by
 * AppConfigConvert; the nullable columns are the text fields and CfgValue2.
 */
namespace Com.JalreNix.BE.DataMgr.Base
{
    using System;

    public class BaseEntities_AppConfig
    {
        public long Id { get; set; }
        public string? CfgType { get; set; }
        public string? CfgValue1 { get; set; }
        public long? CfgValue2 { get; set; }
        public DateTime LastChanged { get; set; }
        public DateTime Created { get; set; }
        public string? DisplayName { get; set; }
        public string? Comment { get; set; }
    }
}
