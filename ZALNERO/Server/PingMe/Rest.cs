/*
 * Verifies a user through a PingMe push against a REST authentication server, taking one of two
 * paths depending on whether the session holds a password recovery id. On the normal path it posts
 * a PingMe request and reads back a request id. It then polls that request's status every two
 * seconds while it is PENDING, and on APPROVED it fetches a claim and adds it to the user. On the
 * recovery path it posts a chooseIdentity step to the shared authn endpoint and polls while the
 * step type is authenticating. It then maps the last reply's type to an AuthenticationType and
 * writes session settings for the next recovery screen. CancelVerify sets a flag that only the
 * normal path's polling loop reads.
 */
namespace ZALNERO.Server.PingMe
{
	using System;
	using ZALNERO.Auth.PingMe;
	using ZALNERO.Interfaces;
	using ZALNERO.Forgot;
	using System.Net.Http;
	using System.Text;
	using Newtonsoft.Json;
	using ZALNERO.RapidIdentityAPI;
	using System.Threading;
	/// <summary>
	/// Members are sent by name through ToString() as the "type" strings of recovery requests, so
	/// renaming one changes the JSON sent; the numeric values are not used here.
	/// </summary>
	public enum StatusType
	{
		chooseIdentity = 0,
		pingMe = 1,
		authenticating = 2,
		pollAuthentication = 3,
		resetPassword = 4,
	}

	public class Rest : IPingMeAPI
	{
		/// <summary>
		/// The status and claim URIs are built from this same prefix plus the request id and user
		/// id.
		/// </summary>
		private const string PingmeNotifyURI = "/api/rest/authn/v1/pingme";
		/// <summary>
		/// Set by CancelVerify and read only inside the PENDING loop of HandleVerifyUser; this
		/// class never sets it back to false.
		/// </summary>
		private bool _cancel;

		public void CancelVerify()
		{
			_cancel = true;
		}

		/// <inheritdoc />
		public bool VerifyUser(IUser user, ISettings settings)
		{
			// Check if PwdRecovery got PingMe request,
			string PasswordRecoverid = user.SessionAccount.GetSettingAsString("useridentity", "passwordrecoveryid");
			// Only an exact empty string selects the normal path; any other value, including null,
			// goes to the recovery path as the recovery id.
			if (PasswordRecoverid == string.Empty)
				return HandleVerifyUser(user, settings);  //normal identity got pingme request
			else
				return HandleVerifyRecoveryPasswordUser(user, settings, PasswordRecoverid);  //it is PasswordRecover identity got pingme request
		}

		/// <summary>
		/// Runs three calls in order: POST to get a request id, GET status until it is no longer
		/// PENDING, then GET with claim=true on APPROVED. Each call uses its own client from
		/// APISecurity.GetServerFromURI, and each client is disposed before the next is made.
		/// </summary>
		private bool HandleVerifyUser(IUser user, ISettings settings)
		{
			// Becomes true only when the claim call succeeds; DENIED, a cancel, or any other final
			// status leaves it false.
			bool authed = false;

			string requestId = string.Empty;
			string status = string.Empty;

			HttpResponseMessage postResponse = null;
			HttpClient client, client1;
			Uri uri, uri1;
			string postResponseContent;

			//send pingme request
			client = APISecurity.GetServerFromURI(settings, PingmeNotifyURI, out uri);
			try
			{
				// The body carries only target and loginTo; deviceAuthRequired serializes as false
				// and clientIp as null.
				using (var content = new StringContent(JsonConvert.SerializeObject(new PingmePost() { target = user.UserID, loginTo = "Test PingMe" }), Encoding.UTF8, "application/json"))
				{
					try
					{
						// .Result blocks the calling thread until the POST completes.
						postResponse = client.PostAsync(uri, content).Result;  //post message to user
					}
					catch (Exception ex)
					{
						IFactory factory = new Factory(settings);
						var log = factory.NewLogInstance();
						log.Trace(ex.ToString());
					}

					if (postResponse.IsSuccessStatusCode)
					{
						var result = JsonConvert.DeserializeObject<PingmeResult>(postResponse.Content.ReadAsStringAsync().Result);
						// On a non-success reply requestId stays empty.
						requestId = result.requestId;
					}
				}
			}
			finally
			{
				if (client != null)
					client.Dispose();
			}

			//wait pingme response
			var statusURI = $"/api/rest/authn/v1/pingme/{requestId}/{user.UserID}";

			client1 = APISecurity.GetServerFromURI(settings, statusURI, out uri1);
			try
			{
				HttpResponseMessage statusResponse = null;

				try
				{
					// One status read happens before the loop, so a request that is already
					// decided skips the two second wait.
					statusResponse = client1.GetAsync(uri1).Result;
				}
				catch (Exception ex)
				{
					IFactory factory = new Factory(settings);
					var log = factory.NewLogInstance();
					log.Trace(ex.ToString());
				}

				// If the first status call threw, statusResponse is null here.
				if (statusResponse.IsSuccessStatusCode)
				{
					postResponseContent = statusResponse.Content.ReadAsStringAsync().Result;   //post message back from user
					// If this read is not a success, status stays empty, the loop is skipped and
					// the method ends with false.
					status = JsonConvert.DeserializeObject<PingmeResult>(postResponseContent).status;
				}

				//loop check pingme status while pending
				while (status == "PENDING")
				{
					// The wait comes before each re-poll. The loop has no count limit and ends
					// only when status leaves PENDING or a cancel is seen.
					Thread.Sleep(2000);
					try
					{
						// Cancel is checked after the sleep, so it takes effect up to two seconds
						// later; the finally block still disposes client1.
						if (_cancel)
							return false;

						statusResponse = client1.GetAsync(uri1).Result;

					}
					catch (Exception ex)
					{
						IFactory factory = new Factory(settings);
						var log = factory.NewLogInstance();
						log.Trace(ex.ToString());
					}
					// statusResponse is not cleared in the loop, so after a thrown call the
					// previous reply is read again. A non-success reply leaves status PENDING, so
					// polling continues.
					if (statusResponse.IsSuccessStatusCode)
					{
						postResponseContent = statusResponse.Content.ReadAsStringAsync().Result;   //post message back from user
						status = JsonConvert.DeserializeObject<PingmeResult>(postResponseContent).status;
					}
				}
			}
			finally
			{
				if (client1 != null)
					client1.Dispose();
			}

			//Check message back status, send claim request.
			if (status == "APPROVED")
			{
				// Same request and user as the status URI; claim=true asks the server to return
				// the claim string used below.
				statusURI = $"/api/rest/authn/v1/pingme/{requestId}/{user.UserID}?claim=true";
				client1 = APISecurity.GetServerFromURI(settings, statusURI, out uri1);

				try
				{
					HttpResponseMessage claimResponse = null;

					try
					{
						claimResponse = client1.GetAsync(uri1).Result;
					}
					catch (Exception ex)
					{
						IFactory factory = new Factory(settings);
						var log = factory.NewLogInstance();
						log.Trace(ex.ToString());
					}
					if (claimResponse.IsSuccessStatusCode)
					{
						var result = JsonConvert.DeserializeObject<PingmeResult>(claimResponse.Content.ReadAsStringAsync().Result);
						// The claim is added to the user only here, and this is the one place
						// authed becomes true.
						APISecurity.AddClaim(user, result.claim);
						authed = true;
					}
					else
					{
						APISecurity.LogInvalidResponse(user, settings, claimResponse);
						authed = false;
					}
				}
				finally
				{
					if (client1 != null)
						client1.Dispose();
				}
			}
			//check DENIED or other message from user.
			else if (status.ToUpper() == "DENIED")
			{ 
				// APPROVED is matched case-sensitively while DENIED is matched ignoring case; a
				// status such as EXPIRED reaches neither branch and authed stays false.
				authed = false;
			}
			return authed;
		}
		/// <summary>
		/// Continues a password recovery flow on the server through baseurl and client, which are
		/// shared static members of ForgotViewModelBase and are not disposed here. Every request
		/// goes to baseurl + "/api/rest/authn" and carries the recovery id. The outcome is written
		/// to the session's "useridentity" settings for the next screen to read.
		/// </summary>
		private bool HandleVerifyRecoveryPasswordUser(IUser user, ISettings settings, string PasswordRecoverid)
		{
			string type;
			var baseurl = ForgotViewModelBase.baseurl;
			var client = ForgotViewModelBase.client;
			string stepType = string.Empty; // contains response.step.type  or response.type (see step 1 and step 2 responses)
			HttpResponseMessage response = null;
			ForgotAuthnStepOneResponse responseStep1 = null;
			ForgotAuthnStepTwoResponse responseStep2 = null;
			PingMeArrayJSONData pingmedata = new PingMeArrayJSONData { username = user.UserID };
			RequestStepPingMe chooseIdentityStep = new RequestStepPingMe { type = StatusType.chooseIdentity.ToString(), identity = pingmedata };
			// Sends type "pingMe" with a nested step of type "chooseIdentity" that names the user
			// as the identity to ping.
			ForgotAuthnStepTwoRequestPingme requestPingmInput = new ForgotAuthnStepTwoRequestPingme { type = StatusType.pingMe.ToString(), id = PasswordRecoverid, step = chooseIdentityStep };
			Uri uri = new Uri(baseurl + "/api/rest/authn");
			//post to PasswordRecover Pingme
			using (var content = new StringContent(JsonConvert.SerializeObject(requestPingmInput), Encoding.UTF8, "application/json"))   //step1 result
			{
				try
				{
					response = client.PostAsync(uri, content).Result;
				}
				catch (Exception ex)
				{
					IFactory factory = new Factory(settings);
					var log = factory.NewLogInstance();
					log.Trace(ex.ToString());
				}
			}
			if (response.IsSuccessStatusCode)
			{
				responseStep1 = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>(response.Content.ReadAsStringAsync().Result);
				// The first reply is read through step.type only; polling replies fall back to the
				// top-level type when step is absent.
				stepType = responseStep1.step.type;
			}

			// The step type is compared case-insensitively with "authenticating"; if the first
			// reply failed, stepType stays empty and the loop is skipped.
			while (stepType.ToLower() == StatusType.authenticating.ToString().ToLower())
			{
				// Polls every two seconds with no count limit; _cancel is not checked on this
				// path.
				Thread.Sleep(2000);

				// Each poll sends type "pingMe" with a step of type "pollAuthentication" and the
				// same recovery id.
				RequestStepPingMePoll pollStep = new RequestStepPingMePoll { type = StatusType.pollAuthentication.ToString() };
				ForgotAuthnStepTwoRequestPingmePoll postInput = new ForgotAuthnStepTwoRequestPingmePoll { type = StatusType.pingMe.ToString(), id = PasswordRecoverid, step = pollStep };

				using (var content1 = new StringContent(JsonConvert.SerializeObject(postInput), Encoding.UTF8, "application/json"))   //step1 result
				{
					// Reset each round so a thrown call leaves response null rather than holding
					// the previous reply.
					response = null;
					try
					{
						response = client.PostAsync(uri, content1).Result;
					}
					catch (Exception ex)
					{
						IFactory factory = new Factory(settings);
						var log = factory.NewLogInstance();
						log.Trace(ex.ToString());
					}
				}

				if (response.IsSuccessStatusCode)
				{
					responseStep1 = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>(response.Content.ReadAsStringAsync().Result);
					stepType = (responseStep1.step != null) ? responseStep1.step.type : responseStep1.type;
				}
			}

			// The top-level type of the last reply chooses the branch; Enum.Parse is
			// case-sensitive, so camel-case names such as pingMe must match exactly.
			type = responseStep1.type;

			AuthenticationType resttype = AuthenticationType.none;
			try
			{
				resttype = (AuthenticationType)Enum.Parse(typeof(AuthenticationType), type);
			}
			catch (Exception) { return false; }  //Invalid type 
			// failed and any unlisted type return false. Every other listed type stores its data
			// in the session and returns true, so true means the next recovery step is known, not
			// that the user is verified.
			switch (resttype)
			{
				case AuthenticationType.failed:
					return false;   //Abord
				case AuthenticationType.pingMe:
					// ismfaforgotinqueue and mfapasswordrecover mark the recovery as still
					// running, and mfaauthtype records which step comes next.
					user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
					user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
					user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.pingMe.ToString());
					return true;
				case AuthenticationType.pingMeWritable:
					user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
					user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
					user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.pingMeWritable.ToString());
					return true;
				case AuthenticationType.challengeResponse:
					ForgotAuthnStepOneResponse json = null;
					// The last reply is read again here to get the challenge list and the flow id.
					json = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>(response.Content.ReadAsStringAsync().Result);
					user.SessionAccount.SetSettingAsString("useridentity", "challenges", JsonConvert.SerializeObject(json.step.challenges));
					// Overwrites the recovery id that VerifyUser reads, so a later call continues
					// with the id the server returned.
					user.SessionAccount.SetSettingAsString("useridentity", "passwordrecoveryid", json.id);  //for call back
					user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
					user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.challengeResponse.ToString());
					user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
					return true;
				case AuthenticationType.challangeStart:
					user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
					{
						user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
						user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.challangeStart.ToString());
						// Keeps both the top-level type and the step type, plus the challenge
						// questions serialized as JSON.
						user.SessionAccount.SetSettingAsString("useridentity", "type", responseStep1.type);
						user.SessionAccount.SetSettingAsString("useridentity", "steptype", responseStep1.step.type);
						user.SessionAccount.SetSettingAsString("useridentity", "challangequestions", JsonConvert.SerializeObject(responseStep1.step.challengeQuestions));
					}
					return true;
				case AuthenticationType.externalOIDC:
					user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
					user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
					user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.externalOIDC.ToString());
					return true;
				case AuthenticationType.pingFederateFedEx:
					user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
					user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
					user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.pingFederateFedEx.ToString());
					return true;
				case AuthenticationType.recoveryTokenAuthn:								
					// The last reply is read in the step-two shape to get the recovery token.
					responseStep2 = JsonConvert.DeserializeObject<ForgotAuthnStepTwoResponse>(response.Content.ReadAsStringAsync().Result);
					user.SessionAccount.SetSettingAsString("useridentity", "recoverytoken", responseStep2.recoveryToken);
					user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", false);
					user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.recoveryTokenAuthn.ToString());
					// Both flags are cleared here, so the flow leaves the MFA queue with a
					// recovery token instead.
					user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", false);
					return true;

				case AuthenticationType.agreementPolicy:																
					// The last reply is read in the step-two shape, and its agreement fields are
					// copied into session settings.
					responseStep2 = JsonConvert.DeserializeObject<ForgotAuthnStepTwoResponse>(response.Content.ReadAsStringAsync().Result);
					user.SessionAccount.SetSettingAsString("useridentity", "forgotpolicyagreementtype", AuthenticationType.agreementPolicy.ToString());
					user.SessionAccount.SetSettingAsString("useridentity", "useragreementid", responseStep2.id);
					user.SessionAccount.SetSettingAsBool("useridentity", "useragreementeverytime", responseStep2.agreementRequired);
					user.SessionAccount.SetSettingAsBool("useridentity", "isforgotpolicyagreement", true);
					// Built with read set to false and stored as JSON under "useragreementauthn"
					// for the agreement screen.
					UserAgreementAuthn userAgreement = new UserAgreementAuthn()
					{
						id = responseStep2.id,
						title = responseStep2.title,
						agreementMessage = responseStep2.agreementMessage,
						agreementRequired = responseStep2.agreementRequired,
						body = responseStep2.body,
						read = false 
					};
					user.SessionAccount.SetSettingAsString("useridentity", "useragreementauthn", JsonConvert.SerializeObject(userAgreement));
					// mfaauthtype is set to empty, and neither mfapasswordrecover nor
					// ismfaforgotinqueue is written in this case.
					user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", "");
					return true;
				default:
					return false;
			}
		}
	}
}
