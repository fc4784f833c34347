/*
 * IBasicQueries implementation whose GetVatNumber always returns null.
 */
namespace skill.adept
{
    class BasicQueriesSQLServer : IBasicQueries
    {
        public string GetVatNumber()
        {
            return null;
        }
    }
}
