/*
 * Day or month grouping for donation page stats in GetPageStatsAsync.
 */
namespace ALDENO.API.Models.Donations;

public enum DonationStatsBucket
{
    Day,
    Month
}
