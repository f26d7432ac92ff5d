using System.Security.Claims;
using Jellyfin.Plugin.Herald.Notices;
using Jellyfin.Plugin.Herald.Stats;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.Herald.Api
{
    /// <summary>
    /// The Herald HTTP surface. Everything lives under /Herald/* (plugin base route "Herald").
    /// <para>
    /// Public (per-action [AllowAnonymous]):
    /// <list type="bullet">
    /// <item><c>client.js</c> — the injected browser client. It carries no server data, so anyone may fetch it.</item>
    /// </list>
    /// Authenticated — any signed-in user, acting on themselves:
    /// <list type="bullet">
    /// <item><c>Notices/Pending</c> — notices this user hasn't handled yet.</item>
    /// <item><c>Notices/{id}/Ack</c> — dismiss or accept one. The user comes from the session, not the body, so nobody can acknowledge on someone else's behalf.</item>
    /// </list>
    /// Admin (RequiresElevation) — CRUD, re-show, statistics.
    /// </para>
    /// </summary>
    [ApiController]
    [Route("Herald")]
    [Authorize]
    [Produces("application/json")]
    public class HeraldController : ControllerBase
    {
        // Session claim Jellyfin sets on every authenticated request (AuthenticationSchemes.UserIdClaimType).
        private const string UserIdClaim = "Jellyfin-UserId";

        // Resource the injected loader fetches; must match the Web/client.js LogicalName.
        private const string ClientScriptResource = "Jellyfin.Plugin.Herald.Web.client.js";

        private readonly NoticeService _notices;
        private readonly StatsService _stats;
        private readonly IUserManager _userManager;

        public HeraldController(NoticeService notices, StatsService stats, IUserManager userManager)
        {
            _notices = notices;
            _stats = stats;
            _userManager = userManager;
        }

        /// <summary>
        /// The client script. Public and read-only: it's the only way a browser receives it, since the page
        /// loads before there's a session the plugin could vouch for.
        /// </summary>
        [HttpGet("client.js")]
        [AllowAnonymous]
        [Produces("application/javascript")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult GetClientScript()
        {
            // GetManifestResourceStream returns null when no embedded resource has this exact
            // name. A renamed or un-embedded client.js therefore surfaces as a 404, not an
            // exception.
            var stream = typeof(HeraldController).Assembly.GetManifestResourceStream(ClientScriptResource);
            if (stream is null)
            {
                return NotFound();
            }

            // The script holds no per-user data, so shared caches may store it. After a change,
            // clients can keep the old copy for up to an hour.
            Response.Headers.CacheControl = "public, max-age=3600";
            // FileStreamResult disposes the stream once the body has been written.
            return File(stream, "application/javascript; charset=utf-8");
        }

        /// <summary>Notices to show the calling user now — everything unacknowledged at their revision.</summary>
        [HttpGet("Notices/Pending")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<IEnumerable<PendingNotice>> GetPendingNotices()
        {
            // A session without a usable user id gets an empty list rather than an error, so the
            // client simply shows nothing.
            if (!TryGetUserId(out var userId))
            {
                return Ok(Array.Empty<PendingNotice>());
            }

            // Projecting into PendingNotice keeps every other Notice field out of viewer
            // responses. The Select is lazy and runs during serialization.
            return Ok(_notices.GetPending(userId).Select(n => new PendingNotice
            {
                Id = n.Id,
                Title = n.Title,
                Body = n.Body,
                RequireAccept = n.RequireAccept,
                AcceptDelaySeconds = n.AcceptDelaySeconds,
                Revision = n.Revision
            }));
        }

        /// <summary>
        /// Record the calling user's response — dismiss, or accept if the notice requires it.
        /// The user is the session's, never the body's. The client echoes the revision it was shown;
        /// if the notice has changed since, the response is a 409 and the client refetches.
        /// </summary>
        [HttpPost("Notices/{id:guid}/Ack")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status409Conflict)]
        public ActionResult AcknowledgeNotice([FromRoute] Guid id, [FromBody] AckRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            if (!TryGetUserId(out var userId))
            {
                return Problem("Acknowledging a notice needs a user session.", statusCode: StatusCodes.Status400BadRequest);
            }

            // Both fields are nullable so that a missing one is a 400, not a silent default.
            // IsDefined rejects numbers outside the enum, e.g. an action of 5.
            if (request.Revision is not { } revision || request.Action is not { } action || !Enum.IsDefined(action))
            {
                return Problem("Revision and action are required.", statusCode: StatusCodes.Status400BadRequest);
            }

            // Only AcceptRequired reaches the discard arm today. Any value added to AckResult
            // later would also come back as this "must be accepted" 400.
            return _notices.Acknowledge(userId, id, revision, action) switch
            {
                AckResult.Ok => NoContent(),
                AckResult.NotFound => NotFound(),
                AckResult.RevisionMismatch => Problem(
                    "The notice has changed. Fetch the pending notices again.",
                    statusCode: StatusCodes.Status409Conflict),
                _ => Problem(
                    "This notice has to be accepted and cannot be dismissed.",
                    statusCode: StatusCodes.Status400BadRequest),
            };
        }

        /// <summary>Every notice, including disabled ones.</summary>
        [HttpGet("Notices")]
        [Authorize(Policy = "RequiresElevation")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<IEnumerable<Notice>> GetNotices()
        {
            return Ok(_notices.GetAll());
        }

        /// <summary>A single notice, or 404.</summary>
        [HttpGet("Notices/{id:guid}")]
        [Authorize(Policy = "RequiresElevation")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public ActionResult<Notice> GetNotice([FromRoute] Guid id)
        {
            var notice = _notices.Get(id);
            return notice is null ? NotFound() : Ok(notice);
        }

        /// <summary>Create a notice.</summary>
        [HttpPost("Notices")]
        [Authorize(Policy = "RequiresElevation")]
        [ProducesResponseType(StatusCodes.Status201Created)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        public ActionResult<Notice> CreateNotice([FromBody] NoticeDraft draft)
        {
            // Validation happens before anything is stored, so a rejected draft leaves no partial
            // notice behind.
            var error = NoticeRules.ValidateDraft(draft);
            if (error is not null)
            {
                return Problem(error, statusCode: StatusCodes.Status400BadRequest);
            }

            var notice = _notices.Create(draft);
            // CreatedAtAction builds the Location header from the GetNotice route, so that
            // action's name and id parameter must stay in step with this.
            return CreatedAtAction(nameof(GetNotice), new { id = notice.Id }, notice);
        }

        /// <summary>Replace a notice's authored fields.</summary>
        [HttpPut("Notices/{id:guid}")]
        [Authorize(Policy = "RequiresElevation")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public ActionResult<Notice> UpdateNotice([FromRoute] Guid id, [FromBody] NoticeDraft draft)
        {
            // The draft is checked before the id is looked up. An invalid draft for an unknown id
            // is therefore a 400, not a 404.
            var error = NoticeRules.ValidateDraft(draft);
            if (error is not null)
            {
                return Problem(error, statusCode: StatusCodes.Status400BadRequest);
            }

            var notice = _notices.Update(id, draft);
            return notice is null ? NotFound() : Ok(notice);
        }

        /// <summary>Remove a notice.</summary>
        [HttpDelete("Notices/{id:guid}")]
        [Authorize(Policy = "RequiresElevation")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public ActionResult DeleteNotice([FromRoute] Guid id)
        {
            return _notices.Delete(id) ? NoContent() : NotFound();
        }

        /// <summary>
        /// Bring a notice back for everyone. This is how a dismissed notice is made to appear a second time.
        /// </summary>
        [HttpPost("Notices/{id:guid}/Reshow")]
        [Authorize(Policy = "RequiresElevation")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public ActionResult<Notice> ReshowNotice([FromRoute] Guid id)
        {
            var notice = _notices.Reshow(id);
            return notice is null ? NotFound() : Ok(notice);
        }

        /// <summary>
        /// Who has handled a notice, with usernames resolved for display.
        /// </summary>
        [HttpGet("Notices/{id:guid}/Acks")]
        [Authorize(Policy = "RequiresElevation")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public ActionResult<AckReport> GetNoticeAcks([FromRoute] Guid id)
        {
            // The name map is built from every user before the notice is looked up, even when the
            // id turns out to be unknown.
            var report = _notices.GetAckReport(id, UserNames());
            return report is null ? NotFound() : Ok(report);
        }

        /// <summary>Watch statistics for the last <paramref name="days"/> days.</summary>
        [HttpGet("Stats")]
        [Authorize(Policy = "RequiresElevation")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<IEnumerable<UserWatchSummary>> GetStats([FromQuery] int days = 30)
        {
            return Ok(_stats.GetSummary(days, UserNames()));
        }

        /// <summary>
        /// This is a snapshot of current users. Ids that no longer belong to a user have no entry.
        /// </summary>
        private Dictionary<Guid, string> UserNames()
        {
            // ToDictionary throws if two users share an Id.
            return _userManager.GetUsers().ToDictionary(u => u.Id, u => u.Username);
        }

        private bool TryGetUserId(out Guid userId)
        {
            // The out value must be set on every path. When the claim is empty, the short-circuit
            // skips TryParse, so this is the only assignment.
            userId = Guid.Empty;
            var claim = User.FindFirst(UserIdClaim)?.Value;
            // A claim that parses to Guid.Empty counts as no user.
            return !string.IsNullOrEmpty(claim) && Guid.TryParse(claim, out userId) && userId != Guid.Empty;
        }
    }

    /// <summary>A notice as a viewer is allowed to see it. Deliberately has no audience details.</summary>
    public class PendingNotice
    {
        public Guid Id { get; set; }

        public string Title { get; set; } = string.Empty;

        public string Body { get; set; } = string.Empty;

        public bool RequireAccept { get; set; }

        public int AcceptDelaySeconds { get; set; }

        /// <summary>
        /// The client sends this back in the Ack body. A stale value gets a 409.
        /// </summary>
        public int Revision { get; set; }
    }

}
