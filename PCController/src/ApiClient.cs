/*
 * Connects a PC agent to a device-management HTTP server. It covers device registration, command
 * polling, control commands, heartbeats, exit-passcode checks, deletion and health checks. Every
 * method builds its request, sends it through one shared HttpClient and returns an ApiResponse
 * with Success and Error set; each catches exceptions from its request and returns them as
 * failures instead of rethrowing. An enrollment token and an API key are held as shared state and
 * attached to some calls. Registration returns a device record with a device code, and the other
 * device calls take a device code and identity as parameters. Command polling, exit-passcode
 * validation and heartbeats can receive a passcodeSync payload, which they persist through
 * PasscodeStore.Save; heartbeats also write flags into AppCloser and AgentRuntimeConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCController.Models;

namespace PCController
{
    public class ApiClient
    {
        /// <summary>
        /// One HttpClient per ApiClient, reused by every call and released only by Dispose. Its
        /// 30-second timeout applies to each request, and hitting it surfaces as a
        /// TaskCanceledException.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Stored without trailing slashes, so each endpoint path, which begins with "/api", is
        /// appended with exactly one separator.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Sent as x-api-key by deletion and exit-passcode validation, and by registration and
        /// health check only when no enrollment token is set. Control commands, command polling and
        /// heartbeats never send it.
        /// </summary>
        private string? _apiKey;
        /// <summary>
        /// When set, it takes precedence over the API key in registration and health check, which
        /// then send only the x-enrollment-token header.
        /// </summary>
        private string? _enrollmentToken;

        public ApiClient(string baseUrl, string? apiKey = null)
        {
            // TrimEnd removes every trailing slash, so a base ending in "//", one ending in "/"
            // and one with no slash all yield the same prefix.
            _baseUrl = baseUrl.TrimEnd('/');
            _apiKey = apiKey;
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        public void SetApiKey(string apiKey)
        {
            // Affects only requests built after this call. An empty string makes the methods that
            // test IsNullOrEmpty leave the x-api-key header off.
            _apiKey = apiKey;
        }

        public void SetEnrollmentToken(string? token)
        {
            // Blank or whitespace-only input clears the token so registration and health check
            // fall back to the API key. Other input is trimmed, e.g. " abc " is stored as "abc",
            // which keeps stray whitespace out of the header value.
            _enrollmentToken = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
        }

        /// <summary>
        /// A 401 yields a fixed key message and a 2xx returns the parsed server envelope. Other
        /// statuses return the server's error envelope or "HTTP &lt;status&gt;". Exceptions are
        /// sorted by type and message text into readable errors instead of being thrown.
        /// </summary>
        public async Task<ApiResponse<DeviceRegistration>> RegisterDeviceAsync(string deviceName, string? deviceCode = null, string? deviceIdentity = null, string? currentDeviceIdentity = null)
        {
            try
            {
                // Only the first 12 characters of the device code are logged, followed by "...". A
                // 20-character code shows 12 of them; a 5-character code shows all 5 with the
                // ellipsis still appended.
                Logger.LogInfo("ApiClient", "Registration Request", $"Base URL: {_baseUrl}\nDevice Name: {deviceName}\nDevice Code: {(deviceCode != null ? deviceCode.Substring(0, Math.Min(12, deviceCode.Length)) + "..." : "null")}");
                
                // The anonymous object's property names become the JSON keys exactly as written,
                // so renaming one changes the request the server receives.
                var request = new
                {
                    deviceName = deviceName,
                    deviceCode = deviceCode,
                    deviceIdentity = deviceIdentity,
                    currentDeviceIdentity = currentDeviceIdentity,
                    hardwareFingerprint = HardwareFingerprint.Get()
                };

                var json = JsonConvert.SerializeObject(request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/pc-devices/register")
                {
                    Content = content
                };
                // The two credentials are exclusive: with a token set, the API key is not sent
                // even if one exists. With neither, the request still goes out after a warning.
                if (!string.IsNullOrEmpty(_enrollmentToken))
                {
                    httpRequest.Headers.Add("x-enrollment-token", _enrollmentToken);
                }
                else if (!string.IsNullOrEmpty(_apiKey))
                {
                    httpRequest.Headers.Add("x-api-key", _apiKey);
                }
                else
                {
                    Logger.LogWarning("ApiClient", "No API key or enrollment token — registration may fail", null);
                }

                Logger.LogInfo("ApiClient", "Sending POST request", null);
                // A timeout here throws TaskCanceledException and a connection failure throws
                // HttpRequestException; both are caught by the handlers below.
                var response = await _httpClient.SendAsync(httpRequest);
                Logger.LogInfo("ApiClient", "Response received", $"Status: {response.StatusCode} ({(int)response.StatusCode})\nHeaders: {string.Join(", ", response.Headers.Select(h => $"{h.Key}={string.Join(",", h.Value)}"))}");
                
                // The body is read for every status before branching, so it is available both for
                // logging and for parsing an error envelope.
                var responseContent = await response.Content.ReadAsStringAsync();
                Logger.LogInfo("ApiClient", "Response Content", responseContent);
                
                // Checked before the success branch, so a 401 always returns the fixed message
                // whatever the server's body says.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    Logger.LogError("ApiClient", "Registration HTTP 401 - Invalid API Key", null, responseContent);
                    return new ApiResponse<DeviceRegistration>
                    {
                        Success = false,
                        Error = "Invalid or missing API key"
                    };
                }
                
                if (response.IsSuccessStatusCode)
                {
                    // A 2xx body that is not JSON throws here and lands in the general catch,
                    // which returns the parser's message. An empty body or the literal "null"
                    // deserializes to null and gets the "Invalid response" fallback below.
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<DeviceRegistration>>(responseContent);
                    if (apiResponse != null && apiResponse.Success)
                    {
                        Logger.LogInfo("ApiClient", "Registration SUCCESS", $"Device Code: {apiResponse.Device?.DeviceCode}, Name: {apiResponse.Device?.DeviceName}");
                    }
                    else
                    {
                        Logger.LogError("ApiClient", "Registration failed", null, "Invalid response format or registration failed");
                    }
                    // The server's envelope is returned even when its Success is false, so the
                    // caller sees the server's own Error text.
                    return apiResponse ?? new ApiResponse<DeviceRegistration> { Success = false, Error = "Invalid response" };
                }
                
                // Handle HTTP error status codes
                Logger.LogError("ApiClient", "Registration HTTP Error", null, $"HTTP {response.StatusCode} - {responseContent}");
                // Error bodies are parsed as the same envelope; a non-JSON body (an HTML 404 page)
                // leaves it null, and the HTTP status is reported.
                ApiResponse<DeviceRegistration>? errorResponse = null;
                try { errorResponse = JsonConvert.DeserializeObject<ApiResponse<DeviceRegistration>>(responseContent); }
                catch (JsonException) { }
                // The fallback text uses the enum name, e.g. a 500 with an HTML body gives "HTTP
                // InternalServerError". It is used only when no envelope was parsed, because a
                // parsed envelope is returned as-is.
                var errorMsg = errorResponse?.Error ?? $"HTTP {response.StatusCode}";
                
                // Add specific error messages for common status codes
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    errorMsg = "Invalid or missing API key";
                }
                
                return errorResponse ?? new ApiResponse<DeviceRegistration>
                {
                    Success = false,
                    Error = errorMsg
                };
            }
            catch (HttpRequestException httpEx)
            {
                Logger.LogError("ApiClient", "Registration HTTP Exception", httpEx, null);
                // Network errors - check if it's a connection issue
                var errorMsg = httpEx.Message;
                // The message is matched by substring in a fixed order: "404"/"Not Found" first,
                // then "401"/"Unauthorized", then connection wording. A message containing both
                // "404" and "refused" therefore reports the server as not found.
                if (errorMsg.Contains("404") || errorMsg.Contains("Not Found"))
                {
                    return new ApiResponse<DeviceRegistration>
                    {
                        Success = false,
                        Error = "Server not found. Please check the API URL."
                    };
                }
                else if (errorMsg.Contains("401") || errorMsg.Contains("Unauthorized"))
                {
                    return new ApiResponse<DeviceRegistration>
                    {
                        Success = false,
                        Error = "Invalid or missing API key"
                    };
                }
                else if (errorMsg.Contains("refused") || errorMsg.Contains("could not be made") || errorMsg.Contains("No connection"))
                {
                    return new ApiResponse<DeviceRegistration>
                    {
                        Success = false,
                        Error = $"Cannot reach server: {errorMsg}. Please check if the server is running."
                    };
                }
                else
                {
                    return new ApiResponse<DeviceRegistration>
                    {
                        Success = false,
                        Error = $"Network error: {errorMsg}"
                    };
                }
            }
            catch (System.Net.Sockets.SocketException sockEx)
            {
                // Reached only when a SocketException comes out of the send as itself. The
                // socket's own text is kept and a URL hint is added.
                Logger.LogError("ApiClient", "Registration Socket Exception", sockEx, null);
                return new ApiResponse<DeviceRegistration>
                {
                    Success = false,
                    Error = $"Cannot reach server: {sockEx.Message}. Please check if the server is running and the API URL is correct."
                };
            }
            catch (TaskCanceledException)
            {
                // With the 30-second client timeout, an unanswered request ends here after about
                // that long. Any other cancellation of the send is caught here as well.
                Logger.LogError("ApiClient", "Registration Timeout", null, "Request timeout");
                return new ApiResponse<DeviceRegistration>
                {
                    Success = false,
                    Error = "Request timeout. Server did not respond in time. Please check if the server is running."
                };
            }
            catch (Exception ex)
            {
                Logger.LogError("ApiClient", "Registration Exception", ex, null);
                var errorMsg = ex.Message;
                
                // Check if it's a connection error
                if (errorMsg.Contains("refused") || errorMsg.Contains("could not be made") || 
                    errorMsg.Contains("No connection") || errorMsg.Contains("timeout"))
                {
                    return new ApiResponse<DeviceRegistration>
                    {
                        Success = false,
                        Error = $"Cannot reach server: {errorMsg}. Please check if the server is running."
                    };
                }
                
                return new ApiResponse<DeviceRegistration>
                {
                    Success = false,
                    Error = errorMsg
                };
            }
        }

        /// <summary>
        /// Posts the identity and action as a ControlCommand to the device's control endpoint, with
        /// no credential header. A 2xx with an empty or "null" body counts as success. A non-JSON
        /// error body throws while being parsed, and like any other exception becomes a failure
        /// carrying the exception message.
        /// </summary>
        public async Task<ApiResponse<object>> SendControlCommandAsync(string deviceCode, string deviceIdentity, string action)
        {
            try
            {
                var command = new ControlCommand
                {
                    DeviceIdentity = deviceIdentity,
                    Action = action
                };

                var json = JsonConvert.SerializeObject(command);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{_baseUrl}/api/pc-devices/{deviceCode}/control", content);
                var responseContent = await response.Content.ReadAsStringAsync();
                
                if (response.IsSuccessStatusCode)
                {
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<object>>(responseContent);
                    return apiResponse ?? new ApiResponse<object> { Success = true };
                }
                
                var errorResponse = JsonConvert.DeserializeObject<ApiResponse<object>>(responseContent);
                return errorResponse ?? new ApiResponse<object>
                {
                    Success = false,
                    Error = $"HTTP {response.StatusCode}"
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<object>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Polls the device's commands endpoint and unpacks commands, the device record and any
        /// passcodeSync from a loosely typed JObject. The passcodeSync is persisted before the
        /// method returns, so the save happens even if the caller ignores the result.
        /// </summary>
        public async Task<ApiResponse<object>> GetPendingCommandsAsync(string deviceCode, string deviceIdentity)
        {
            try
            {
                // Escaping keeps a code containing "/" or "?" inside one path segment instead of
                // changing the route.
                var url = $"{_baseUrl}/api/pc-devices/{Uri.EscapeDataString(deviceCode)}/commands";
                Logger.LogInfo("ApiClient", "Getting pending commands", $"Device: {deviceCode}");

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                // This identity header is the only credential on this request; neither the API key
                // nor the enrollment token is attached.
                request.Headers.Add("x-device-identity", deviceIdentity);

                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();
                
                Logger.LogInfo("ApiClient", "Commands response", $"Status: {response.StatusCode}");
                
                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(responseContent);
                    // The body's success field must be true. A missing or false field gives the
                    // invalid-format failure, while a value that cannot be read as a bool throws
                    // and reaches the outer catch.
                    if (result != null && result["success"]?.Value<bool>() == true)
                    {
                        // A missing commands key yields an empty list rather than null, so on this
                        // path the caller can iterate Commands without a null check.
                        var commands = result["commands"]?.ToObject<List<Command>>() ?? new List<Command>();
                        var device = result["device"]?.ToObject<DeviceRegistration>();
                        // Saved only when present; a response without passcodeSync leaves whatever
                        // PasscodeStore holds untouched.
                        var passcodeSync = result["passcodeSync"]?.ToObject<PasscodeSyncPayload>();
                        if (passcodeSync != null)
                        {
                            PasscodeStore.Save(passcodeSync);
                        }
                        Logger.LogInfo("ApiClient", "Commands parsed", $"Count: {commands.Count}");
                        Logger.LogInfo("ApiClient", "Device info received", device != null ? $"TableId: {device.TableId ?? "null"}" : "No device info");
                        
                        return new ApiResponse<object>
                        {
                            Success = true,
                            Commands = commands,
                            Device = device,
                            PasscodeSync = passcodeSync
                        };
                    }
                    else
                    {
                        Logger.LogWarning("ApiClient", "Invalid response format", responseContent);
                        return new ApiResponse<object>
                        {
                            Success = false,
                            Error = "Invalid response format"
                        };
                    }
                }
                
                Logger.LogError("ApiClient", "Get commands HTTP error", null, $"HTTP {response.StatusCode} - {responseContent}");
                // A non-JSON error body throws here and the outer catch returns the parser's
                // message. The 404 warning below is therefore logged only when the body parses or
                // is empty.
                var errorResponse = JsonConvert.DeserializeObject<ApiResponse<object>>(responseContent);
                var errorMsg = errorResponse?.Error ?? $"HTTP {response.StatusCode}";
                
                // If not found (404), the device may have been deleted - need to re-register
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    Logger.LogWarning("ApiClient", "Device not found in database", "Device may have been deleted. Re-registration required.");
                }
                
                // A parsed server envelope is returned as-is, and errorMsg only fills the
                // fallback. For example, a 404 with an empty body gives "HTTP NotFound".
                return errorResponse ?? new ApiResponse<object>
                {
                    Success = false,
                    Error = errorMsg
                };
            }
            catch (Exception ex)
            {
                Logger.LogError("ApiClient", "Get commands exception", ex, null);
                return new ApiResponse<object>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Deletes the device with a DELETE, passing the identity as an escaped query parameter and
        /// the API key when one is set. Unlike the other methods, every failure status gets a
        /// freshly built envelope whose Error can be overridden by status.
        /// </summary>
        public async Task<ApiResponse<object>> DeleteDeviceAsync(string deviceCode, string deviceIdentity)
        {
            try
            {
                var url = $"{_baseUrl}/api/pc-devices/{Uri.EscapeDataString(deviceCode)}?deviceIdentity={Uri.EscapeDataString(deviceIdentity)}";
                // The logged URL stops before the query string, so the device identity is not
                // written to the log.
                Logger.LogInfo("ApiClient", "Deleting device", $"URL: {_baseUrl}/api/pc-devices/{Uri.EscapeDataString(deviceCode)}");

                var request = new HttpRequestMessage(HttpMethod.Delete, url);
                if (!string.IsNullOrEmpty(_apiKey))
                {
                    request.Headers.Add("x-api-key", _apiKey);
                }

                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();
                
                Logger.LogInfo("ApiClient", "Delete device response", $"Status: {response.StatusCode}, Content: {responseContent}");
                
                if (response.IsSuccessStatusCode)
                {
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<object>>(responseContent);
                    return apiResponse ?? new ApiResponse<object> { Success = true };
                }
                
                // An HTML or other non-JSON error body throws here into the
                // HttpRequestException-free general catch. The status-specific messages below then
                // apply only when the body parses or is empty.
                var errorResponse = JsonConvert.DeserializeObject<ApiResponse<object>>(responseContent);
                var errorMsg = errorResponse?.Error ?? $"HTTP {response.StatusCode}";
                
                // Add specific error messages for common status codes
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // For 401 and 404 the fixed messages replace whatever the server said, so a
                    // 404 whose body carries its own error still reports "Device not found".
                    errorMsg = "Invalid device identity";
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    errorMsg = "Device not found";
                }
                
                return new ApiResponse<object>
                {
                    Success = false,
                    Error = errorMsg
                };
            }
            catch (HttpRequestException httpEx)
            {
                Logger.LogError("ApiClient", "Delete device HTTP Exception", httpEx, null);
                var errorMsg = httpEx.Message;
                // Same ordered substring matching as in registration, with deletion-specific
                // wording and no server-running hint.
                if (errorMsg.Contains("404") || errorMsg.Contains("Not Found"))
                {
                    return new ApiResponse<object>
                    {
                        Success = false,
                        Error = "Device not found"
                    };
                }
                else if (errorMsg.Contains("401") || errorMsg.Contains("Unauthorized"))
                {
                    return new ApiResponse<object>
                    {
                        Success = false,
                        Error = "Invalid device identity"
                    };
                }
                else if (errorMsg.Contains("refused") || errorMsg.Contains("could not be made") || errorMsg.Contains("No connection"))
                {
                    return new ApiResponse<object>
                    {
                        Success = false,
                        Error = $"Cannot reach server: {errorMsg}"
                    };
                }
                else
                {
                    return new ApiResponse<object>
                    {
                        Success = false,
                        Error = $"Network error: {errorMsg}"
                    };
                }
            }
            catch (System.Net.Sockets.SocketException sockEx)
            {
                Logger.LogError("ApiClient", "Delete device Socket Exception", sockEx, null);
                return new ApiResponse<object>
                {
                    Success = false,
                    Error = $"Cannot reach server: {sockEx.Message}"
                };
            }
            catch (TaskCanceledException)
            {
                Logger.LogError("ApiClient", "Delete device Timeout", null, "Request timeout");
                return new ApiResponse<object>
                {
                    Success = false,
                    Error = "Request timeout. Server did not respond in time."
                };
            }
            catch (Exception ex)
            {
                Logger.LogError("ApiClient", "Delete device Exception", ex, null);
                return new ApiResponse<object>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Posts code, identity and passcode with the API key. On a 2xx it persists any
        /// passcodeSync and returns the server envelope, or a bare success for an empty body. On
        /// other statuses it prefers the server's Error text, then fixed messages for 401 and 400,
        /// then "HTTP &lt;status&gt;".
        /// </summary>
        public async Task<ApiResponse<object>> ValidateExitPasscodeAsync(string deviceCode, string deviceIdentity, string passcode)
        {
            try
            {
                var request = new
                {
                    deviceCode = deviceCode,
                    deviceIdentity = deviceIdentity,
                    passcode = passcode
                };

                var json = JsonConvert.SerializeObject(request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/pc-devices/validate-exit-passcode")
                {
                    Content = content
                };

                if (!string.IsNullOrEmpty(_apiKey))
                {
                    httpRequest.Headers.Add("x-api-key", _apiKey);
                }

                var response = await _httpClient.SendAsync(httpRequest);
                var responseContent = await response.Content.ReadAsStringAsync();
                
                Logger.LogInfo("ApiClient", "Exit passcode validation response", $"Status: {response.StatusCode}, Content: {responseContent}");
                
                if (response.IsSuccessStatusCode)
                {
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<object>>(responseContent);
                    var result = apiResponse ?? new ApiResponse<object> { Success = true };
                    // The passcodeSync is looked for twice: first on the typed envelope, then, if
                    // that came back null, under the raw "passcodeSync" key. Any failure in the
                    // second attempt is swallowed, so a successful validation is still returned.
                    if (result.PasscodeSync != null)
                    {
                        PasscodeStore.Save(result.PasscodeSync);
                    }
                    else
                    {
                        try
                        {
                            var jo = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(responseContent);
                            var inner = jo?["passcodeSync"]?.ToObject<PasscodeSyncPayload>();
                            if (inner != null) PasscodeStore.Save(inner);
                        }
                        catch
                        {
                            /* ignore */
                        }
                    }

                    return result;
                }
                
                // Handle HTTP error status codes - try to parse error from response first
                var errorMsg = $"HTTP {response.StatusCode}";
                // Error text is chosen in priority order: a non-empty server Error wins, then 401
                // and 400 get fixed messages, and any other status keeps the default. For example,
                // a 500 whose JSON lacks an error field reports "HTTP InternalServerError".
                try
                {
                    var errorResponse = JsonConvert.DeserializeObject<ApiResponse<object>>(responseContent);
                    if (errorResponse != null && !string.IsNullOrEmpty(errorResponse.Error))
                    {
                        errorMsg = errorResponse.Error;
                        Logger.LogInfo("ApiClient", "Using server error message", errorMsg);
                    }
                    else
                    {
                        Logger.LogWarning("ApiClient", "Server response missing error field", responseContent);
                        // Add specific error messages for common status codes
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            errorMsg = "Invalid exit passcode or device identity";
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                        {
                            errorMsg = "Invalid request. Please check your input.";
                        }
                    }
                }
                catch (Exception parseEx)
                {
                    // A body that is not JSON lands here. The same status mapping is applied as
                    // for a parsed body without an error field.
                    Logger.LogError("ApiClient", "Failed to parse error response", parseEx, null);
                    // Add specific error messages for common status codes
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        errorMsg = "Invalid exit passcode or device identity";
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        errorMsg = "Invalid request. Please check your input.";
                    }
                }
                
                Logger.LogWarning("ApiClient", "Exit passcode validation failed", $"Status: {response.StatusCode}, Error: {errorMsg}");
                return new ApiResponse<object>
                {
                    Success = false,
                    Error = errorMsg
                };
            }
            catch (Exception ex)
            {
                Logger.LogError("ApiClient", "Validate exit passcode exception", ex, null);
                // The innermost message names the network failure ("Connection refused"); on
                // .NET Framework the outer one is only "An error occurred while sending the request".
                return new ApiResponse<object>
                {
                    Success = false,
                    Error = ex.GetBaseException().Message
                };
            }
        }

        /// <summary>
        /// Uses the same credential precedence as registration, token first and then API key. A 2xx
        /// counts as healthy only when the body's success field is true.
        /// </summary>
        public async Task<ApiResponse<object>> HealthCheckAsync()
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/api/pc-devices/health");

                if (!string.IsNullOrEmpty(_enrollmentToken))
                {
                    request.Headers.Add("x-enrollment-token", _enrollmentToken);
                }
                else if (!string.IsNullOrEmpty(_apiKey))
                {
                    request.Headers.Add("x-api-key", _apiKey);
                }

                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();
                
                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(responseContent);
                    // A 200 body with success false and error "db down" gives Success false with
                    // Error "db down". A 200 body with no success key, or the literal "null",
                    // gives Error "Health check failed".
                    return new ApiResponse<object>
                    {
                        Success = result?["success"]?.Value<bool>() == true,
                        Error = result?["success"]?.Value<bool>() != true ? (result?["error"]?.ToString() ?? "Health check failed") : null
                    };
                }
                
                var errorResponse = JsonConvert.DeserializeObject<ApiResponse<object>>(responseContent);
                // This fallback uses the numeric status, e.g. "HTTP 503", whereas registration,
                // command polling and deletion format the enum name.
                return errorResponse ?? new ApiResponse<object>
                {
                    Success = false,
                    Error = $"HTTP {(int)response.StatusCode}"
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<object>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Reports the last applied action and its time, the lock state and network details, along
        /// with a hardware fingerprint. Any 2xx returns success, and the body is also read for a
        /// passcodeSync and two flags that are written into static settings.
        /// </summary>
        public async Task<ApiResponse<object>> HeartbeatAsync(
            string deviceCode,
            string deviceIdentity,
            string? lastAppliedAction,
            string? lastAppliedAt,
            bool locked,
            string? macAddress = null,
            string? localIp = null)
        {
            try
            {
                // Ethernet is inferred only from a non-blank MAC. A null, empty or whitespace MAC
                // sends hasEthernet false and a null networkMedium; any other value sends true and
                // "ethernet".
                var hasEth = !string.IsNullOrWhiteSpace(macAddress);
                // The shorthand properties take their JSON keys from the parameter names, so
                // renaming a parameter changes the request the server sees.
                var request = new
                {
                    deviceIdentity,
                    lastAppliedAction,
                    lastAppliedAt,
                    locked,
                    macAddress,
                    localIp,
                    networkMedium = hasEth ? "ethernet" : (string?)null,
                    hasEthernet = hasEth,
                    hardwareFingerprint = HardwareFingerprint.Get()
                };

                var json = JsonConvert.SerializeObject(request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // No credential header is sent; the device identity travels only inside the JSON
                // body.
                var response = await _httpClient.PostAsync($"{_baseUrl}/api/pc-devices/{Uri.EscapeDataString(deviceCode)}/heartbeat", content);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        var jo = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(responseContent);
                        var sync = jo?["passcodeSync"]?.ToObject<PasscodeSyncPayload>();
                        if (sync != null)
                        {
                            PasscodeStore.Save(sync);
                        }

                        // Each flag is applied only when its key is present, so an omitted key
                        // leaves the earlier static value in place. A non-boolean value throws and
                        // is swallowed, and anything applied earlier in this block stays applied.
                        if (jo?["hibernateAfterLock"] != null)
                        {
                            AppCloser.HibernateAfterLockEnabled = jo["hibernateAfterLock"]!.Value<bool>();
                        }

                        if (jo?["tableLinked"] != null)
                        {
                            AgentRuntimeConfig.TableLinked = jo["tableLinked"]!.Value<bool>();
                        }
                    }
                    catch
                    {
                        /* ignore malformed heartbeat body */
                    }

                    // The result does not depend on the body: a 2xx whose body cannot be read
                    // still reports success.
                    return new ApiResponse<object> { Success = true };
                }

                // A non-JSON error body throws here, and the outer catch returns the parser's
                // message instead of the status code.
                var errorResponse = JsonConvert.DeserializeObject<ApiResponse<object>>(responseContent);
                return errorResponse ?? new ApiResponse<object>
                {
                    Success = false,
                    Error = $"HTTP {(int)response.StatusCode}"
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<object>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// After this, any call fails inside its send, and that method's catch returns the failure
        /// as an envelope instead of throwing it.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
