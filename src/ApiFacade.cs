/*
 * A singleton that calls the portal's modules API with a bearer token. StartData fetches
 * api/modules/, turns the JSON into AdpLicenseInfo, caches it, and pushes its licenses and
 * environment into LicenseFacade. GetChunk fetches one part of a module bundle for the download
 * loop. Request and parse errors are logged, not thrown, so callers get cached data or null.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace skill.adept
{
    class ApiFacade
    {
        private static readonly ApiFacade _instance = new ApiFacade();

        /// <summary>
        /// This is the last successfully parsed response and survives later failures, so StartData
        /// may return stale data, or null if no call has ever succeeded.
        /// </summary>
        private AdpLicenseInfo _data = null;
        private String _host;

        private ApiFacade()
        {

        }

        public static ApiFacade GetInstance()
        {
            return _instance;
        }

        public async Task<AdpLicenseInfo> StartData()
        {
            AdeptService service = AdeptService.GetInstance();
            
            HttpUtils utils = new HttpUtils($"{service.GetHost()}api/modules/");

            string response = null;

            try
            {
                //Get response from modules/
                HttpResult getResult = await utils.GetDataWithBearer();
                response = getResult.Content;
            }
            catch (Exception ex)
            {
                Helpers.Log(ex.Message, null);
            }

            // If the request failed, response is still null; Newtonsoft then throws on the null
            // input, and the exception is caught and logged below.
            try
            {
                AdpLicenseInfo licenseInfo = JsonConvert.DeserializeObject<AdpLicenseInfo>(response);
                if (licenseInfo != null)
                {
                    this._data = licenseInfo;
                    // This replaces LicenseFacade's license service and environment, so
                    // CheckLicense calls made afterwards use these server licenses.
                    LicenseFacade.GetInstance().SetData(licenseInfo.licenses, licenseInfo.environment);
                }

            }
            catch (Exception ex)
            {
                Helpers.Log(ex.Message, null);
            }
            return this._data;
        }

        /// <summary>
        /// DownloadModules calls this with chunk -1 to read the metadata (totalChunks), then with 0
        /// to totalChunks-1 for the content. It returns null on any failure.
        /// </summary>
        public async Task<AdpChunk> GetChunk(String bundle, int chunk)
        {
            AdeptService service = AdeptService.GetInstance();

            HttpUtils utils = new HttpUtils($"{service.GetHost()}api/modules/chunk/{bundle}/{chunk}");

            string response = null;

            try
            {
                //Get response from modules/
                HttpResult getResult = await utils.GetDataWithBearer();
                response = getResult.Content;
            }
            catch (Exception ex)
            {
                Helpers.Log(ex.Message, null);
            }

            try
            {
                AdpChunk chunkData = JsonConvert.DeserializeObject<AdpChunk>(response);
                if (chunkData != null)
                {
                    return chunkData;
                }
            }
            catch (Exception ex)
            {
                Helpers.Log(ex.Message, null);
            }
            return null;
        }
    }
}
