/*
 * Wraps the tax-free service's REST JSON API for login, tourist eligibility checks, traveller
 * lookup, cheque void and cheque reprint. Each operation except GetToken builds an anonymous
 * request body and passes it to SendRestRequest. SendRestRequest first gets a session token,
 * reusing the cached one while it is younger than TokenLifetime. It then POSTs the body with the
 * token header to the base URL plus a resource path. ProcessRestResponse turns the HTTP result
 * into a FunctionResponse, and only status 200 counts as success.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Net;
using RalnoRa.Entities;
using RalnoRa.TaxFree.GlobalBlue.Responses;
using RalnoRa.Utils;

namespace RalnoRa.TaxFree.GlobalBlue
{
    internal class GlobalBlueClient
    {
        private readonly string _baseUrl;
        private readonly string _senderId;
        private readonly GlobalBlueSettings _settings;

        private readonly string AuthenticationUrl = "UserAuthentication/RequestSessionToken";
        private readonly string EligibilityDetectionUrl = "TfsIssuingService/TouristEligibilityDetection";
        private readonly string VoidUrl = "TfsIssuingService/VoidCheque";
        private readonly string ReprintUrl = "TfsIssuingService/ReprintRenderedCheque";
        private readonly string GetTravelerUrl = "TfsIssuingService/GetTraveller";
        private readonly string SearchTransaction = "TfsIssuingService/SearchTransactions";
        /// <summary>
        /// Seconds. The same value is sent to the service as the requested token lifetime and used
        /// by GetToken() to decide when the cached token is too old.
        /// </summary>
        private readonly int TokenLifetime = 3600;

        /// <summary>
        /// Static, so one cached session token is shared by every GlobalBlueClient in the process.
        /// Only a successful GetToken(username, password) replaces it.
        /// </summary>
        private static Responses.TokenResponse Token;

        /// <summary>
        /// settings and settings.ApiUrl must not be null, because EndsWith is called on ApiUrl
        /// here.
        /// </summary>
        public GlobalBlueClient(GlobalBlueSettings settings)
        {
            _settings = settings;

            _baseUrl = _settings.ApiUrl;
            _senderId = "YOUR_SENDER_ID";

            // Example: an ApiUrl of .../service/api becomes .../service/api/ before the resource
            // paths are joined to it.
            if (!_baseUrl.EndsWith("/"))
            {
                _baseUrl += "/";
            }
        }

        /// <summary>
        /// Age is DateTime.Now minus Token.TimeStamp. A token stamped 10:00:00 is reused at
        /// 10:59:59 (3599 s) and renewed at 11:00:00 (3600 s) with the configured Username and
        /// Password.
        /// </summary>
        public FunctionResponse<TokenResponse> GetToken()
        {
            FunctionResponse<TokenResponse> response;

            //renovar TOKEN apenas se expirou o tempo máximo
            if (Token == null || DateTime.Now.Subtract(Token.TimeStamp).TotalSeconds >= TokenLifetime)
            {
                response = GetToken(_settings.Username, _settings.Password);
            }
            else
            {
                response = new FunctionResponse<TokenResponse>(true)
                {
                    ResponseData = Token
                };

            }

            return response;
        }

        /// <summary>
        /// The JSON body carries User, Password and TokenLifetime (3600). A failed login leaves the
        /// previously cached token unchanged.
        /// </summary>
        public FunctionResponse<TokenResponse> GetToken(string username, string password)
        {
            var client = new RestClient(_baseUrl);
            var request = new RestRequest
            {
                RequestFormat = DataFormat.Json,
                Method = Method.POST,
                Resource = AuthenticationUrl
            };

            request.AddJsonBody(new
            {
                User = username,
                Password = password,
                TokenLifetime
            });

            // The typed data from Execute is not used, because ProcessRestResponse deserializes
            // Content itself.
            var restResponse = client.Execute<TokenResponse>(request);
            var response = ProcessRestResponse<TokenResponse>(restResponse);

            if (response.Success)
                Token = response.ResponseData;

            return response;
        }

        /// <summary>
        /// Envia o pedido para a API, deserializa a resposta no tipo especificado.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="requestData">Corpo do pedido</param>
        /// <param name="resourcePath">Path da API para a qual é enviado o pedido</param>
        /// <returns></returns>
        private FunctionResponse<T> SendRestRequest<T>(object requestData, string resourcePath)
        {
            var functionResponse = new FunctionResponse<T>();

            // Runs before every request, so any operation may first make a login round trip.
            var tokenObtained = GetToken();

            // Without a token no request is sent, and the token failure is returned instead.
            if (!tokenObtained.Success)
            {
                functionResponse.Merge(tokenObtained);
                return functionResponse;
            }

            var client = new RestClient(_baseUrl);
            // The token travels in the GB-SessionToken header, and CreatePostRequest serializes
            // the body as JSON.
            var request = CreatePostRequest(requestData, tokenObtained.ResponseData.Token, resourcePath);

            var restResponse = client.Execute<T>(request);
            var response = ProcessRestResponse<T>(restResponse);
            functionResponse.Merge(response);

            if (response.Success)
            {
                response.ResponseData = response.ResponseData;
            }

            // The caller gets the ProcessRestResponse result: Success only on HTTP 200, with
            // ResponseData deserialized from the body.
            return response;
        }

        /// <summary>
        /// Verificar se um artigo pode ou não ter direito a tax free
        /// </summary>
        /// <param name="touristCountryCode"></param>
        /// <param name="grossAmount"></param>
        /// <returns>Resultado da chamada de serviço.</returns>
        public FunctionResponse<TouristEligibilityDetectionResponse> TouristEligibilityDetection(int touristCountryCode, decimal grossAmount)
        {
            // CountryCode is sent as an int. The Context block maps ShopId to Pos and DeskId to
            // Terminal, the same pairing used in every request built here.
            var requestData = new
            {
                CountryCode = touristCountryCode,
                Amount = grossAmount,
                SenderId = _senderId,
                Context = new
                {
                    Pos = _settings.ShopId,
                    Terminal = _settings.DeskId
                },
            };

            return SendRestRequest<TouristEligibilityDetectionResponse>(requestData, EligibilityDetectionUrl);
        }

        /// <summary>
        /// Only TokenLookupValue is set on the token object. The three GetTraveler overloads differ
        /// only in the prefix of that value.
        /// </summary>
        private FunctionResponse<GetTravelerResponse> GetTravelerByLookup(string lookupValue)
        {
            var requestData = new
            {
                Token = new Responses.Travellertoken
                {
                    TokenLookupValue = lookupValue,
                },
                Context = new
                {
                    Pos = _settings.ShopId,
                    Terminal = _settings.DeskId
                }
            };

            return SendRestRequest<GetTravelerResponse>(requestData, GetTravelerUrl);
        }

        public FunctionResponse<GetTravelerResponse> GetTraveler(int countryCode, string passportNumber)
        {
            // Example: countryCode 620 and passport "ab123" give "I+620+AB123".
            return GetTravelerByLookup($"I+{countryCode}+{passportNumber}".ToUpper());
        }

        public FunctionResponse<GetTravelerResponse> GetTraveler(long mobilePhone)
        {
            // Example: 351912345678 gives "M+351912345678". A long holds no leading zero, so a
            // number written with one loses it.
            return GetTravelerByLookup($"M+{mobilePhone}".ToUpper());
        }

        public FunctionResponse<GetTravelerResponse> GetTraveler(string gbIdentifier)
        {
            // Example: "abc9" gives "G+ABC9".
            return GetTravelerByLookup($"G+{gbIdentifier}".ToUpper());
        }

        /// <summary>
        /// The body holds TotalGrossAmount, GbReference, Context and SenderId. ResponseData is
        /// copied only when the service call succeeded.
        /// </summary>
        public FunctionResponse<VoidResponse> Void(decimal totalGrossAmount, string globalBlueDocId)
        {
            var response = new FunctionResponse<VoidResponse>(true);

            var requestData = GetRequestData(totalGrossAmount, globalBlueDocId);
            var responseRest = SendRestRequest<VoidResponse>(requestData, VoidUrl);
            response.Merge(responseRest);

            if (responseRest.Success)
            {
                response.ResponseData = responseRest.ResponseData;
            }

            return response;
        }

        /// <summary>
        /// Same as the two-argument Void, except the body also carries CreditNote.
        /// ItemTransactionExtension passes the credit note's DocumentIdentifier here.
        /// </summary>
        public FunctionResponse<VoidResponse> Void(decimal totalGrossAmount, string globalBlueDocId, string creditNoteNumber)
        {
            var response = new FunctionResponse<VoidResponse>(true);

            var requestData = GetRequestData(totalGrossAmount, globalBlueDocId, creditNoteNumber);
            var responseRest = SendRestRequest<VoidResponse>(requestData, VoidUrl);
            response.Merge(responseRest);

            if (responseRest.Success)
            {
                response.ResponseData = responseRest.ResponseData;
            }

            return response;
        }

        /// <summary>
        /// Posts the same body as the two-argument Void, but to ReprintUrl.
        /// </summary>
        public FunctionResponse<ReprintResponse> Reprint(decimal totalGrossAmount, string globalBlueDocId)
        {
            var response = new FunctionResponse<ReprintResponse>(true);

            var requestData = GetRequestData(totalGrossAmount, globalBlueDocId);
            var responseRest = SendRestRequest<ReprintResponse>(requestData, ReprintUrl);
            response.Merge(responseRest);

            if (responseRest.Success)
            {
                response.ResponseData = responseRest.ResponseData;
            }

            return response;
        }

        #region PRIVATE
        /// <summary>
        /// Any status other than 200, including other 2xx codes, becomes an error. The error is the
        /// transport exception when RestSharp recorded one, otherwise the status description, or
        /// the status code name such as "NotFound" if the description is null.
        /// </summary>
        private FunctionResponse<T> ProcessRestResponse<T>(IRestResponse restResponse)
        {
            var functionResponse = new FunctionResponse<T>();
            if (restResponse.StatusCode == HttpStatusCode.OK)
            {
                functionResponse.Success = true;

                // Deserialization is not wrapped, so malformed content on a 200 reply throws to
                // the caller.
                functionResponse.ResponseData = JsonConvert.DeserializeObject<T>(restResponse.Content);
            }
            else if (restResponse.ErrorException != null)
            {
                functionResponse.AppendError(restResponse.ErrorException);
            }
            else
            {
                functionResponse.AppendError(restResponse.StatusDescription ?? restResponse.StatusCode.ToString());
            }

            return functionResponse;
        }

        private RestRequest CreatePostRequest(object requestData, string token, string resourcePath)
        {
            var request = new RestRequest();
            request.AddHeader("GB-SessionToken", token);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.POST;
            request.Resource = resourcePath;
            request.AddJsonBody(requestData);

            return request;
        }

        private object GetRequestData(decimal totalGrossAmount, string globalBlueDocId)
        {
            return new
            {
                TotalGrossAmount = totalGrossAmount,
                GbReference = globalBlueDocId,
                Context = new
                {
                    Pos = _settings.ShopId,
                    Terminal = _settings.DeskId
                },
                SenderId = _senderId
            };
        }

        /// <summary>
        /// Differs from the two-argument overload only by CreditNote. The property names here
        /// become the JSON field names the service receives.
        /// </summary>
        private object GetRequestData(decimal totalGrossAmount, string globalBlueDocId, string creditNoteNumber)
        {
            return new
            {
                TotalGrossAmount = totalGrossAmount,
                GbReference = globalBlueDocId,
                CreditNote = creditNoteNumber,
                Context = new
                {
                    Pos = _settings.ShopId,
                    Terminal = _settings.DeskId
                },
                SenderId = _senderId
            };
        }
        #endregion

    }
}
