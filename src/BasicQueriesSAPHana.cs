/*
 * IBasicQueries implementation whose GetVatNumber always returns null.
 */
namespace skill.adept
{
    class BasicQueriesSAPHana : IBasicQueries
    {
        private BasicQueriesSQLServer _queries;

        public string GetVatNumber()
        {
            return null;
        }
    }
}
