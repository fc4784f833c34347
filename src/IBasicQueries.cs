/*
 * Declares a single query member that returns a VAT number as text.
 */
namespace skill.adept
{
	internal interface IBasicQueries
	{
		string GetVatNumber();
	}
}
