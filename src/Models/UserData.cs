/*
 * Shapes for the sign-in service's JSON answers. UserData holds the member fields, and LoginResult
 * adds the success flag and message to them in one flat object. The other answers carry only the
 * flag and message, and SubscriptionStatusResponse adds the pro flag.
 */
using System.Text.Json.Serialization;

namespace SyvaRo.Models
{
    /// <summary>
    /// The logged-in member. The sign-in service answers with these fields in snake_case; a fresh
    /// instance (logged out) has no UserEmail.
    /// </summary>
    public class UserData
    {
        /// <summary>
        /// The JSON names come from the attributes, so renaming a property leaves the wire format
        /// unchanged.
        /// </summary>
        [JsonPropertyName("user_id")] public int UserId { get; set; }
        [JsonPropertyName("user_email")] public string UserEmail { get; set; }
        [JsonPropertyName("display_name")] public string DisplayName { get; set; }
        [JsonPropertyName("first_name")] public string FirstName { get; set; }
        [JsonPropertyName("last_name")] public string LastName { get; set; }
        [JsonPropertyName("session_token")] public string SessionToken { get; set; }
        [JsonPropertyName("is_pro")] public bool IsPro { get; set; }
        [JsonPropertyName("member_level_alias")] public string MemberLevelAlias { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; }
        /// <summary>
        /// Kept as the strings the service sends; nothing here parses them as dates.
        /// </summary>
        [JsonPropertyName("start_date")] public string StartDate { get; set; }
        [JsonPropertyName("end_date")] public string EndDate { get; set; }
        [JsonPropertyName("can_activate_trial")] public bool CanActivateTrial { get; set; }
        [JsonPropertyName("days_until_next_trial")] public int DaysUntilNextTrial { get; set; }
        [JsonPropertyName("trial_reason")] public string TrialReason { get; set; }
    }

    /// <summary>
    /// Answers of the sign-in service (UsersService), read with default options.
    /// </summary>
    public class BaseApiResponse
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; }
    }

    /// <summary>
    /// Derives from UserData rather than BaseApiResponse, so success and message sit beside the
    /// member fields in the same object. They are declared again here with the same JSON names.
    /// </summary>
    public class LoginResult : UserData
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; }
    }

    /// <summary>
    /// Same shape as BaseApiResponse; only the type name differs.
    /// </summary>
    public class SubscriptionDetails : BaseApiResponse { }

    public class NewletterCheck : BaseApiResponse { }

    public class SubscriptionStatusResponse : BaseApiResponse
    {
        /// <summary>
        /// The pro flag alone, without the other member fields.
        /// </summary>
        [JsonPropertyName("is_pro")] public bool IsPro { get; set; }
    }
}
