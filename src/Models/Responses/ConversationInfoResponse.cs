/*
 * Pairs a conversation's sender with the latest private message in that conversation.
 */
namespace ALDENO.API.Models.Responses;

public record ConversationInfoResponse(PlayerResponse Sender, PrivateMessageResponse LatestMessage)
{
}
