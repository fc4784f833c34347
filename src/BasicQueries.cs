/*
 * Passes GetVatNumber on to the IBasicQueries object held in _queryObject, through one shared
 * instance; while that field is null the call returns null.
 */
namespace skill.adept
{
    class BasicQueries : IBasicQueries
    {
        private static readonly BasicQueries _instance = new BasicQueries();
        private IBasicQueries _queryObject;

        private BasicQueries()
        {
        }

        public static BasicQueries GetInstance()
        {
            return _instance;
        }

        private IBasicQueries GetConcreteObject()
        {
            return _queryObject;
        }

        public string GetVatNumber()
        {
            return _queryObject?.GetVatNumber();
        }
    }
}
