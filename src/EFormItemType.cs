/*
 * Four form item kinds, numbered 1 to 4; zero, the default, is unnamed.
 */
namespace skill.adept
{
	internal enum EFormItemType
	{
		EditText = 1,
		ComboBox,
		UserDataSource,
		CheckBox
	}
}
