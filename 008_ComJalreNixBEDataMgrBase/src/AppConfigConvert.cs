/*
 * Maps configuration rows between the database shape BaseEntities_AppConfig and the framework
 * entity AppConfig. Reading creates a private entity in the given context, sets ID and the two
 * timestamps through __SetFrmwkProp, and passes each text field through StrHelper.Truncate with a
 * limit of 100. It calls Publish only after every field is set. Writing copies each field back one
 * to one, and a null input gives null in both directions.
 */
namespace Com.JalreNix.BE.DataMgr.Base
{
    using Com.JalreNix.Util.Entities.Framework;
    using Com.JalreNix.Util.Util;

    public static class AppConfigConvert
    {
        private const short MAX_COLUMN_LENGTH_100 = 100;

        public static AppConfig? ToAppConfig(BaseEntities_AppConfig? appConfigDb, EntityContext appContext)
        {
            if (appConfigDb == null)
                return null;

            AppConfig appConfig = appContext.CreatePrivateEntity<AppConfig>();
            BaseEntity.__SetFrmwkProp(appConfig, nameof(BaseEntity.ID), appConfigDb.Id);
            appConfig.DisplayName = StrHelper.Truncate(appConfigDb.DisplayName, MAX_COLUMN_LENGTH_100);
            appConfig.Comment = StrHelper.Truncate(appConfigDb.Comment, MAX_COLUMN_LENGTH_100);
            BaseEntity.__SetFrmwkProp(appConfig, nameof(BaseEntity.Created), appConfigDb.Created);
            BaseEntity.__SetFrmwkProp(appConfig, nameof(BaseEntity.LastChanged), appConfigDb.LastChanged);
            appConfig.CfgType = StrHelper.Truncate(appConfigDb.CfgType, MAX_COLUMN_LENGTH_100);
            appConfig.CfgValue1 = StrHelper.Truncate(appConfigDb.CfgValue1, MAX_COLUMN_LENGTH_100);
            // A null CfgValue2 becomes 0, so a missing value and a stored 0 read the same.
            appConfig.CfgValue2 = appConfigDb.CfgValue2 ?? 0;
            appConfig.Publish();
            return appConfig;
        }

        public static BaseEntities_AppConfig? ToAppConfigDB(AppConfig? appConfig)
        {
            if (appConfig == null)
                return null;

            // No truncation on this path, and Id takes the entity's ID unchanged.
            return new BaseEntities_AppConfig()
            {
                Id = appConfig.ID,
                DisplayName = appConfig.DisplayName,
                Comment = appConfig.Comment,
                Created = appConfig.Created,
                LastChanged = appConfig.LastChanged,
                CfgType = appConfig.CfgType,
                CfgValue1 = appConfig.CfgValue1,
                CfgValue2 = appConfig.CfgValue2
            };
        }
    }
}
