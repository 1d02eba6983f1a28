/*
 * Keeps TeltaVio settings in an EPiServer Dynamic Data Store. The constructor opens the store for
 * the settings type, or creates it if none exists. The read, save and delete methods each refresh
 * the store, so the next read sees the stored records.
 */
using System.Linq;
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using CymeVan.Models;

namespace CymeVan.Core
{
    public class DdsFactory
    {
        private readonly DynamicDataStore _teltavioSettingDataStore;
        public DdsFactory()
        {
            _teltavioSettingDataStore = DynamicDataStoreFactory.Instance.GetStore(typeof(TeltaVioSettings)) ??
                DynamicDataStoreFactory.Instance.CreateStore(typeof(TeltaVioSettings));
        }

        public TeltaVioSettings GetTeltaVioSetting()
        {
            _teltavioSettingDataStore.Refresh();
            var setting = _teltavioSettingDataStore.Items<TeltaVioSettings>();
            // Only the first stored item is used. If the store is empty, a new default settings
            // object is returned, and it is not stored until it is passed to SaveTeltaVioSetting.
            return setting.Count() > 0 ? setting.ToList()[0] : new TeltaVioSettings();
        }

        public void SaveTeltaVioSetting(TeltaVioSettings teltavioSettings)
        {
            _teltavioSettingDataStore.Save(teltavioSettings);
            _teltavioSettingDataStore.Refresh();
        }

        public void DeleteGeneralSettings(TeltaVioSettings teltavioSettings)
        {
            _teltavioSettingDataStore.Delete(teltavioSettings.Id);
            _teltavioSettingDataStore.Refresh();
        }

    }
}
