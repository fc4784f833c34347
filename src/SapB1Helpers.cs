/*
 * Finds a form by UID and reads or writes form items as strings, encoding checkboxes as "Y"/"N"
 * and matching combo boxes by value, so values read with GetValue can be written back with
 * SetValue.
 */
using SAPbouiCOM;
using System;
using System.Linq;

namespace skill.adept
{
    partial class SapB1Helpers
    {
        /// <summary>
        /// Prefers the active form when its UID matches and otherwise looks the form up by UID. If
        /// that lookup throws, it returns the active form, which may be a different form.
        /// </summary>
        public static Form GetFormUID(String formUID)
        {
            Form form;
            try
            {
                form = SapB1Helpers.ActiveSapApp.Forms.ActiveForm;
                if (form.UniqueID != formUID)
                    form = SapB1Helpers.ActiveSapApp.Forms.Item(formUID);
            }
            catch (Exception e)
            {
                form = SapB1Helpers.ActiveSapApp.Forms.ActiveForm;
            }
            return form;
        }

        /// <summary>
        /// Only the edit-text, combo-box and checkbox types are handled; any other type leaves the
        /// item unchanged.
        /// </summary>
        public static void SetValue(Form form, String name, EFormItemType type, String value)
        {
            switch (type)
            {
                case EFormItemType.EditText:
                    var _edit = (EditText)form.Items.Item(name).Specific;
                    _edit.Value = value;
                    break;
                case EFormItemType.ComboBox:
                    var _combo = (ComboBox)form.Items.Item(name).Specific;
                    // Matching by value means the string that GetValue returns from ComboBox.Value
                    // selects the same entry again.
                    _combo.Select(value, BoSearchKey.psk_ByValue);
                    break;
                case EFormItemType.CheckBox:
                    ((CheckBox)form.Items.Item(name).Specific).Checked = value == "Y";
                    break;
            }
        }

        /// <summary>
        /// Any item type other than the three handled returns an empty string.
        /// </summary>
        public static String GetValue(Form form, String name, EFormItemType type)
        {
            switch (type)
            {
                case EFormItemType.EditText:
                    var _edit = (EditText)form.Items.Item(name).Specific;
                    return _edit.Value;

                case EFormItemType.ComboBox:
                    var _combo = (ComboBox)form.Items.Item(name).Specific;
                    return _combo.Value;

                case EFormItemType.CheckBox:
                    return ((CheckBox)form.Items.Item(name).Specific).Checked ? "Y" : "N";

                default:
                    return "";
            }
        }
    }
}
