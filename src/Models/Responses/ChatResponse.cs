/*
 * Flat copy of a ChatModel's id, name, link and language code for API output, with no field
 * transformed.
 */
using ALDENO.DataProviders.Models;

namespace ALDENO.API.Models.Responses;

public class ChatResponse
{
    public ChatResponse(ChatModel chat)
    {
        Id = chat.Id;
        Name = chat.Name;
        ChatLink = chat.ChatLink;
        LanguageCode = chat.LanguageCode;
    }

    public int Id { get; set; }
    public string Name { get; set; }
    public string ChatLink { get; set; }
    public string LanguageCode { get; set; }
}
