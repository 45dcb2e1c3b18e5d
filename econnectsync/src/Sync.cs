/*
 * Runs one synchronization pass with the state held by a SyncHelper. It checks the stored
 * credentials, refreshes the access token when needed and saves the new tokens, then opens a
 * processor for every data source the input and output items use. After that it runs the input
 * stage before the output stage. Errors are reported through the helper's delegate rather than
 * thrown, and the helper is disposed at the end of every call, so its processors do not outlive
 * the pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace econnect.sync
{
    public class Sync
    {
        private SyncHelper _helper;

        private SyncInput _syncInput = new SyncInput();
        private SyncOutput _syncOutput = new SyncOutput();

        public Sync(SyncHelper helper)
        {
            _helper = helper;
        }

        public void Execute()
        {
            // Without loaded config data the pass ends here, so neither OnStarded nor OnFinished
            // is raised; SyncConfig.Load leaves Data null when validation fails.
            if (_helper.Config?.Data == null)
            {
                _helper.Dispose();
                return;
            }

            try
            {
                _helper.Delegate?.OnStarded();

                if (string.IsNullOrWhiteSpace(_helper.Config.Data.Auth.ClientId))
                {
                    _helper.Delegate?.OnError("Invalid ClientId");
                    return;
                }
                // A refresh token containing the text "RefreshToken" is taken as an unfilled
                // placeholder and rejected. Returning here, as with the other checks, still runs
                // the finally block.
                if (string.IsNullOrWhiteSpace(_helper.Config.Data.Auth.RefreshToken)
                    || _helper.Config.Data.Auth.RefreshToken.Contains("RefreshToken"))
                {
                    _helper.Delegate?.OnError("Invalid RefreshToken");
                    return;
                }
                // The token is renewed when none is stored or when it expires within two days. An
                // expiry 36 hours ahead triggers a refresh, one three days ahead does not, and a
                // stored token with no expiry is kept.
                if (string.IsNullOrWhiteSpace(_helper.Config.Data.Auth.AccessToken)
                    || (_helper.Config.Data.Auth.ExpiresUtc.HasValue
                        && _helper.Config.Data.Auth.ExpiresUtc.Value <= DateTime.UtcNow.AddDays(2)))
                {
                    // Result blocks until the refresh call completes.
                    var refreshTokenResponse = _helper.ApiClient.RefreshToken(_helper.Config.Data.Auth.ClientId, _helper.Config.Data.Auth.RefreshToken).Result;
                    if (!refreshTokenResponse.Success)
                    {
                        _helper.Delegate?.OnError($"Could not get a new AccessToken ({refreshTokenResponse.StatusCode}) => {refreshTokenResponse.ErrorDescription} ({refreshTokenResponse.ErrorCode})");
                        return;
                    }

                    // The response's refresh token replaces the stored one, and Save writes it to
                    // the config file at once, so the next run starts from the new token.
                    _helper.Config.Data.Auth.RefreshToken = refreshTokenResponse.Data.RefreshToken;
                    _helper.Config.Data.Auth.AccessToken = refreshTokenResponse.Data.AccessToken;
                    _helper.Config.Data.Auth.ExpiresUtc = DateTime.UtcNow.AddSeconds(refreshTokenResponse.Data.ExpiresIn);
                    _helper.Config.Save();

                    _helper.Delegate?.OnDebug($"New AccessToken expires on {_helper.Config.Data.Auth.ExpiresUtc}");
                }

                _helper.ApiClient.AccessToken = _helper.Config.Data.Auth.AccessToken;

                List<int> inputDataSourceIds = _helper.Config.Data.Input?.Select(x => x.DataSourceId).Distinct().ToList();
                List<int> outputDataSourceIds = _helper.Config.Data.Output?.Select(x => x.DataSourceId).Distinct().ToList();

                // A source used by both input and output is listed twice; the second
                // FindOrCreateProcessor call returns the cached processor.
                var dsList = new List<int>();
                if (inputDataSourceIds != null) dsList.AddRange(inputDataSourceIds);
                if (outputDataSourceIds != null) dsList.AddRange(outputDataSourceIds);

                foreach (var dataSourceId in dsList)
                {
                    DataSource ds = _helper.Config.Data.DataSources.FirstOrDefault(x => x.Id == dataSourceId);
                    // A failed connection is reported but does not stop the pass.
                    if (_helper.FindOrCreateProcessor(ds) == null)
                    {
                        _helper.Delegate?.OnError("Could not connect to data source " + ds.Id);
                    }
                }

                if (_helper.Config.HasInput)
                {
                    _syncInput.Execute(_helper);
                }

                if (_helper.Config.HasOutput)
                {
                    _syncOutput.Execute(_helper);
                }
            }
            catch (Exception e)
            {
                _helper.Delegate?.OnException(e, null);
            }
            finally
            {
                _helper.Delegate?.OnFinished();
                _helper.Dispose();
            }
        }
    }
}
