using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ALDENO.PushNotifications;

namespace ALDENO.API.Controllers
{
    /// <summary>
    /// Function resulting a notification to FCM
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    [Authorize]
    public class PushController : AldenoControllerBase
    {
        private readonly IFcmNotificationService _notificationService;

        ///<inheritdoc cref="PushController"/>
        public PushController(IFcmNotificationService _notificationService)
        {
            this._notificationService = _notificationService;
        }

        /// <summary>
        /// Send push notification to FCM
        /// </summary>
        /// <param name="title">Title of a notification</param>
        /// <param name="body">Body of a notification</param>
        /// <param name="token">FCM token of receiver</param>
        /// <param name="pushType">Type of a notification. Used to control.</param>
        /// <returns></returns>        
        /// <response code="200">Result Ok</response>
        [HttpPost("send", Name = nameof(SendPushNotification))]
        [ProducesResponseType( typeof(string), (int)HttpStatusCode.OK)]
        public async Task<ActionResult<string>> SendPushNotification(string title, string body, PushType pushType,
            string? token = null)
        {
            // When no token is given, the notification goes to this fixed token.
            token ??= "<fcm-device-token>";
            // The service's string result becomes the 200 response body.
            return await _notificationService.SendNotificationAsync(token, title, body, pushType);
        }
    }
}
