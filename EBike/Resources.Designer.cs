namespace EBike
{
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    public class Resources
    {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new System.Resources.ResourceManager("EBike.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string About_string1 { get { return ResourceManager.GetString("About_string1", resourceCulture); } }
        public static string About_string2 { get { return ResourceManager.GetString("About_string2", resourceCulture); } }
        public static string About_string3 { get { return ResourceManager.GetString("About_string3", resourceCulture); } }
        public static string About_string4 { get { return ResourceManager.GetString("About_string4", resourceCulture); } }
        public static string About_string5 { get { return ResourceManager.GetString("About_string5", resourceCulture); } }
        public static string About_string6 { get { return ResourceManager.GetString("About_string6", resourceCulture); } }
        public static string Add_button_add { get { return ResourceManager.GetString("Add_button_add", resourceCulture); } }
        public static string Add_button_cancel { get { return ResourceManager.GetString("Add_button_cancel", resourceCulture); } }
        public static string Add_string1 { get { return ResourceManager.GetString("Add_string1", resourceCulture); } }
        public static string Add_string2 { get { return ResourceManager.GetString("Add_string2", resourceCulture); } }
        public static string Add_string3 { get { return ResourceManager.GetString("Add_string3", resourceCulture); } }
        public static string App_BacklightIntensity { get { return ResourceManager.GetString("App_BacklightIntensity", resourceCulture); } }
        public static string App_bt_Resetdistance { get { return ResourceManager.GetString("App_bt_Resetdistance", resourceCulture); } }
        public static string App_bt_Resettripdistance { get { return ResourceManager.GetString("App_bt_Resettripdistance", resourceCulture); } }
        public static string App_bt_Resettriptime { get { return ResourceManager.GetString("App_bt_Resettriptime", resourceCulture); } }
        public static string App_DayMode { get { return ResourceManager.GetString("App_DayMode", resourceCulture); } }
        public static string App_NightMode { get { return ResourceManager.GetString("App_NightMode", resourceCulture); } }
        public static string App_UnitFormat { get { return ResourceManager.GetString("App_UnitFormat", resourceCulture); } }
        public static string AssistName_ECO { get { return ResourceManager.GetString("AssistName_ECO", resourceCulture); } }
        public static string AssistName_Normal { get { return ResourceManager.GetString("AssistName_Normal", resourceCulture); } }
        public static string AssistName_Selectmode { get { return ResourceManager.GetString("AssistName_Selectmode", resourceCulture); } }
        public static string AssistName_Setdistance { get { return ResourceManager.GetString("AssistName_Setdistance", resourceCulture); } }
        public static string AssistName_Speed { get { return ResourceManager.GetString("AssistName_Speed", resourceCulture); } }
        public static string AssistName_Torque { get { return ResourceManager.GetString("AssistName_Torque", resourceCulture); } }
        public static string Bike_Averagespeed { get { return ResourceManager.GetString("Bike_Averagespeed", resourceCulture); } }
        public static string Bike_bt_resetAveragespeed { get { return ResourceManager.GetString("Bike_bt_resetAveragespeed", resourceCulture); } }
        public static string Bike_bt_resetMaxspeed { get { return ResourceManager.GetString("Bike_bt_resetMaxspeed", resourceCulture); } }
        public static string Bike_Maxspeed { get { return ResourceManager.GetString("Bike_Maxspeed", resourceCulture); } }
        public static string Bike_WheelSize { get { return ResourceManager.GetString("Bike_WheelSize", resourceCulture); } }
        public static string BLE_error_message { get { return ResourceManager.GetString("BLE_error_message", resourceCulture); } }
        public static string BLE_error_title { get { return ResourceManager.GetString("BLE_error_title", resourceCulture); } }
        public static string Button_cancel { get { return ResourceManager.GetString("Button_cancel", resourceCulture); } }
        public static string Button_delete { get { return ResourceManager.GetString("Button_delete", resourceCulture); } }
        public static string EnableLocation { get { return ResourceManager.GetString("EnableLocation", resourceCulture); } }
        public static string Error0 { get { return ResourceManager.GetString("Error0", resourceCulture); } }
        public static string Error1 { get { return ResourceManager.GetString("Error1", resourceCulture); } }
        public static string Error10 { get { return ResourceManager.GetString("Error10", resourceCulture); } }
        public static string Error11 { get { return ResourceManager.GetString("Error11", resourceCulture); } }
        public static string Error12 { get { return ResourceManager.GetString("Error12", resourceCulture); } }
        public static string Error13 { get { return ResourceManager.GetString("Error13", resourceCulture); } }
        public static string Error14 { get { return ResourceManager.GetString("Error14", resourceCulture); } }
        public static string Error15 { get { return ResourceManager.GetString("Error15", resourceCulture); } }
        public static string Error2 { get { return ResourceManager.GetString("Error2", resourceCulture); } }
        public static string Error3 { get { return ResourceManager.GetString("Error3", resourceCulture); } }
        public static string Error4 { get { return ResourceManager.GetString("Error4", resourceCulture); } }
        public static string Error5 { get { return ResourceManager.GetString("Error5", resourceCulture); } }
        public static string Error6 { get { return ResourceManager.GetString("Error6", resourceCulture); } }
        public static string Error7 { get { return ResourceManager.GetString("Error7", resourceCulture); } }
        public static string Error8 { get { return ResourceManager.GetString("Error8", resourceCulture); } }
        public static string Error9 { get { return ResourceManager.GetString("Error9", resourceCulture); } }
        public static string History_button_clear { get { return ResourceManager.GetString("History_button_clear", resourceCulture); } }
        public static string ListBike_button_new { get { return ResourceManager.GetString("ListBike_button_new", resourceCulture); } }
        public static string ListBike_string1 { get { return ResourceManager.GetString("ListBike_string1", resourceCulture); } }
        public static string LocationSettings { get { return ResourceManager.GetString("LocationSettings", resourceCulture); } }
        public static string Main_AssistName_power { get { return ResourceManager.GetString("Main_AssistName_power", resourceCulture); } }
        public static string Main_AssistName_speed { get { return ResourceManager.GetString("Main_AssistName_speed", resourceCulture); } }
        public static string Main_Connectionlost { get { return ResourceManager.GetString("Main_Connectionlost", resourceCulture); } }
        public static string Main_Errorcode { get { return ResourceManager.GetString("Main_Errorcode", resourceCulture); } }
        public static string Main_Info_Clock { get { return ResourceManager.GetString("Main_Info_Clock", resourceCulture); } }
        public static string Main_Info_Distance { get { return ResourceManager.GetString("Main_Info_Distance", resourceCulture); } }
        public static string Main_Info_Remainingdistance { get { return ResourceManager.GetString("Main_Info_Remainingdistance", resourceCulture); } }
        public static string Main_Info_TripDistance { get { return ResourceManager.GetString("Main_Info_TripDistance", resourceCulture); } }
        public static string Main_Info_TripTime { get { return ResourceManager.GetString("Main_Info_TripTime", resourceCulture); } }
        public static string Map_btAdd { get { return ResourceManager.GetString("Map_btAdd", resourceCulture); } }
        public static string Map_btCancel { get { return ResourceManager.GetString("Map_btCancel", resourceCulture); } }
        public static string Map_message_home { get { return ResourceManager.GetString("Map_message_home", resourceCulture); } }
        public static string Map_message_position { get { return ResourceManager.GetString("Map_message_position", resourceCulture); } }
        public static string Map_message_route { get { return ResourceManager.GetString("Map_message_route", resourceCulture); } }
        public static string Map_SetHomePoint { get { return ResourceManager.GetString("Map_SetHomePoint", resourceCulture); } }
        public static string Menu_About { get { return ResourceManager.GetString("Menu_About", resourceCulture); } }
        public static string Menu_Cancel { get { return ResourceManager.GetString("Menu_Cancel", resourceCulture); } }
        public static string Menu_day { get { return ResourceManager.GetString("Menu_day", resourceCulture); } }
        public static string Menu_ErrorLog { get { return ResourceManager.GetString("Menu_ErrorLog", resourceCulture); } }
        public static string Menu_Help { get { return ResourceManager.GetString("Menu_Help", resourceCulture); } }
        public static string Menu_History { get { return ResourceManager.GetString("Menu_History", resourceCulture); } }
        public static string Menu_License { get { return ResourceManager.GetString("Menu_License", resourceCulture); } }
        public static string Menu_Night { get { return ResourceManager.GetString("Menu_Night", resourceCulture); } }
        public static string Menu_Settings { get { return ResourceManager.GetString("Menu_Settings", resourceCulture); } }
        public static string Menu_title { get { return ResourceManager.GetString("Menu_title", resourceCulture); } }
        public static string Message_connecting { get { return ResourceManager.GetString("Message_connecting", resourceCulture); } }
        public static string Message_Connectionerror { get { return ResourceManager.GetString("Message_Connectionerror", resourceCulture); } }
        public static string Message_Connectionerror2 { get { return ResourceManager.GetString("Message_Connectionerror2", resourceCulture); } }
        public static string Message_Connectiontimeout { get { return ResourceManager.GetString("Message_Connectiontimeout", resourceCulture); } }
        public static string Message_delete { get { return ResourceManager.GetString("Message_delete", resourceCulture); } }
        public static string Message_loading { get { return ResourceManager.GetString("Message_loading", resourceCulture); } }
        public static string PermissionDeniedNotScanning { get { return ResourceManager.GetString("PermissionDeniedNotScanning", resourceCulture); } }
        public static string PleaseEnableLocationToUseThisApp { get { return ResourceManager.GetString("PleaseEnableLocationToUseThisApp", resourceCulture); } }
        public static string ResetTrip_item1 { get { return ResourceManager.GetString("ResetTrip_item1", resourceCulture); } }
        public static string ResetTrip_item2 { get { return ResourceManager.GetString("ResetTrip_item2", resourceCulture); } }
        public static string ResetTrip_item3 { get { return ResourceManager.GetString("ResetTrip_item3", resourceCulture); } }
        public static string ResetTrip_item4 { get { return ResourceManager.GetString("ResetTrip_item4", resourceCulture); } }
        public static string ResetTrip_item5 { get { return ResourceManager.GetString("ResetTrip_item5", resourceCulture); } }
        public static string ResetTrip_item6 { get { return ResourceManager.GetString("ResetTrip_item6", resourceCulture); } }
        public static string ResetTrip_item7 { get { return ResourceManager.GetString("ResetTrip_item7", resourceCulture); } }
        public static string ResetTrip_title { get { return ResourceManager.GetString("ResetTrip_title", resourceCulture); } }
        public static string SelectDrivingMode { get { return ResourceManager.GetString("SelectDrivingMode", resourceCulture); } }
        public static string Service_bt_log { get { return ResourceManager.GetString("Service_bt_log", resourceCulture); } }
        public static string Service_string1 { get { return ResourceManager.GetString("Service_string1", resourceCulture); } }
        public static string Service_string10 { get { return ResourceManager.GetString("Service_string10", resourceCulture); } }
        public static string Service_string11 { get { return ResourceManager.GetString("Service_string11", resourceCulture); } }
        public static string Service_string2 { get { return ResourceManager.GetString("Service_string2", resourceCulture); } }
        public static string Service_string3 { get { return ResourceManager.GetString("Service_string3", resourceCulture); } }
        public static string Service_string4 { get { return ResourceManager.GetString("Service_string4", resourceCulture); } }
        public static string Service_string5 { get { return ResourceManager.GetString("Service_string5", resourceCulture); } }
        public static string Service_string6 { get { return ResourceManager.GetString("Service_string6", resourceCulture); } }
        public static string Service_string7 { get { return ResourceManager.GetString("Service_string7", resourceCulture); } }
        public static string Service_string8 { get { return ResourceManager.GetString("Service_string8", resourceCulture); } }
        public static string Service_string9 { get { return ResourceManager.GetString("Service_string9", resourceCulture); } }
        public static string Settings_tab_application { get { return ResourceManager.GetString("Settings_tab_application", resourceCulture); } }
        public static string Settings_tab_bike { get { return ResourceManager.GetString("Settings_tab_bike", resourceCulture); } }
        public static string Settings_tab_service { get { return ResourceManager.GetString("Settings_tab_service", resourceCulture); } }
        public static string State_off { get { return ResourceManager.GetString("State_off", resourceCulture); } }
        public static string State_on { get { return ResourceManager.GetString("State_on", resourceCulture); } }
        public static string Status_active { get { return ResourceManager.GetString("Status_active", resourceCulture); } }
        public static string Status_disabled { get { return ResourceManager.GetString("Status_disabled", resourceCulture); } }
        public static string Status_enabled { get { return ResourceManager.GetString("Status_enabled", resourceCulture); } }
        public static string Status_no { get { return ResourceManager.GetString("Status_no", resourceCulture); } }
        public static string Status_nonactive { get { return ResourceManager.GetString("Status_nonactive", resourceCulture); } }
        public static string Status_yes { get { return ResourceManager.GetString("Status_yes", resourceCulture); } }
        public static string TotalDistance { get { return ResourceManager.GetString("TotalDistance", resourceCulture); } }
        public static string Unit_Imperial { get { return ResourceManager.GetString("Unit_Imperial", resourceCulture); } }
        public static string Unit_metric { get { return ResourceManager.GetString("Unit_metric", resourceCulture); } }
        public static string Waiting { get { return ResourceManager.GetString("Waiting", resourceCulture); } }
    }
}
