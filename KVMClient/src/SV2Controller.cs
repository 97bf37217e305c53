using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Extio3.WebServiceModel;
using KVMClient.Internal;
using ServiceStack;

namespace KVMClient
{
	/// <summary>
	/// Signs in to SV2 units with the caller's credentials to learn the privileges of that user.
	/// </summary>
	public sealed class SV2Controller
	{
		private readonly UnitsMonitor unitsMonitor;
		private Credentials credentials = new Credentials();

		internal SV2Controller(UnitsMonitor unitsMonitor)
		{
			this.unitsMonitor = unitsMonitor;
		}

		public Credentials Credentials
		{
			set { this.credentials = value ?? new Credentials(); }
		}

		/// <summary>
		/// Replaces the password, keeping the user name.
		/// </summary>
		public string Password
		{
			set { this.credentials = new Credentials { UserName = this.credentials.UserName, Password = value }; }
		}

		/// <summary>
		/// Asks the unit which user the credentials sign in as. Unauthorized privileges when the unit
		/// refuses them (HTTP 401); null when the call was cancelled.
		/// </summary>
		public async Task<UserPrivileges> GetUserPrivilegesAsync(string uuid, Uri uri, CancellationToken cancelToken)
		{
			var credentials = this.credentials;
			using (var scope = IoCContainer.Instance.BeginLifetimeScope())
			{
				var client = scope.Resolve<IRestWebServiceClient>(new NamedParameter("uri", uri));
				client.UserName = credentials.UserName;
				client.Password = credentials.Password;
				try
				{
					var response = await client.GetAsync(new RetrieveCurrentUser(), cancelToken).ConfigureAwait(false);
					return response?.User != null ? new SV2UserPrivileges(response.User) : null;
				}
				catch (WebServiceException exception) when (exception.StatusCode == 401)
				{
					return new SV2UserPrivileges();
				}
			}
		}
	}
}
