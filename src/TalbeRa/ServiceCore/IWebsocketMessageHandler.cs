/*
 * Websocket handler contract: it supplies greeting and error strings, and asynchronously turns one
 * text message into a reply string, with cancellation.
 */
using Newtonsoft.Json;
using SolriLor;
using TalbeRa.Common;
using System.Threading;
using System.Threading.Tasks;

namespace TalbeRa.ServiceCore
{
	interface IWebsocketMessageHandler
	{
		string GetGreetingMessage();

		string GetInternalServerError();

		Task<string> HandleTextMessage(string message, DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken);
	}
}
