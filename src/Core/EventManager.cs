/*
 * Holds static events for media picker settings, media information, and the creation and saving of
 * media. Each event has a virtual instance method that raises it with a TeltaVioEventArgs. Because
 * the events are static, all instances and subscribers share them. A raiser does nothing when the
 * event has no subscribers.
 */
namespace CymeVan.Core
{
	public class EventManager 
	{
		public delegate void SettingsEventHandler(TeltaVioEventArgs e);
		public static event SettingsEventHandler MediaPickerSettingEvent;

		public delegate void MediaInformationEventHandler(TeltaVioEventArgs e);
		public static event MediaInformationEventHandler MediaInformationEvent;

        public delegate void NewIQBankMediaEventHandler(TeltaVioEventArgs e);
        public static event NewIQBankMediaEventHandler TeltaVioMediaCreatingEvent;

        public delegate void TeltaVioMediaEventHandler(TeltaVioEventArgs e);
        public static event TeltaVioMediaEventHandler TeltaVioMediaSavingEvent;
        
        /// <summary>
        /// Public and virtual, so a subclass can wrap or replace the raising of this event.
        /// </summary>
        public virtual void OnTeltaVioMediaSavingEvent(TeltaVioEventArgs e)

		{
			if (TeltaVioMediaSavingEvent != null)
			{
				TeltaVioMediaSavingEvent(e);
			}
		}
		public virtual void OnTeltaVioMediaCreatingEvent(TeltaVioEventArgs e)
		{
            if (TeltaVioMediaCreatingEvent != null)
			{
                TeltaVioMediaCreatingEvent(e);
			}
		}

        /// <summary>
        /// Internal, so only code in the same assembly can raise the information and picker-setting
        /// events.
        /// </summary>
        internal virtual void OnMediaInformationEvent(TeltaVioEventArgs e)
		{
            if (MediaInformationEvent != null)
			{
                MediaInformationEvent(e);
			}
		}

        internal virtual void OnMediaPickerSettingEvent(TeltaVioEventArgs e)
		{
            if (MediaPickerSettingEvent != null)
			{
                MediaPickerSettingEvent(e);
			}
            
		}

	}
    
}
