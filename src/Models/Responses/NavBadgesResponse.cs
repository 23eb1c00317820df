/*
 * Navigation badge counts for the UI, copied from the data layer's NavBadges. Whether messages are
 * new is supplied separately by the caller. Clubs, Admin and Reports stay nullable, and null
 * passes through unchanged.
 */
using ALDENO.DataProviders;

namespace ALDENO.API.Models.Responses;

public class NavBadgesResponse
{
    public int Messages { get; set; }
    public bool MessagesNew { get; set; }
    public int NewGames { get; set; }
    public int Tournaments { get; set; }
    public int? Clubs { get; set; }
    public int? Admin { get; set; }
    public int? Reports { get; set; }

    public static NavBadgesResponse From(NavBadges badges, bool messagesNew) =>
        new()
        {
            Messages = badges.Messages,
            MessagesNew = messagesNew,
            NewGames = badges.NewGames,
            Tournaments = badges.Tournaments,
            Clubs = badges.Clubs,
            Admin = badges.Admin,
            Reports = badges.Reports
        };
}
