/*
 * Five ranks, ordered and numbered from Newbie at 0 to Master at 4.
 */
namespace ALDENO.Services;

public enum Rank
{
    Newbie = 0,
    Amateur = 1,
    Advanced = 2,
    Expert = 3,
    Master = 4,
}
