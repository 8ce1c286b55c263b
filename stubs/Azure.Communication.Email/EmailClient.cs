// Stand-in for the Azure.Communication.Email SDK (not served by NuGet here): only the members that
// src/AzSendEmail.cs calls. Send POSTs the message as JSON to {endpoint}emails:send through Azure.Core.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Azure.Communication.Email.Models;
using Azure.Core;
using Azure.Core.Pipeline;

namespace Azure.Communication.Email
{
    /// <summary>
    /// Only the endpoint= part is kept and the accesskey is dropped, so requests go unsigned in
    /// this stub, unlike the real client, which signs each request with that key.
    /// </summary>
    public class EmailClient
    {
        private readonly string _endpoint;
        private readonly HttpPipeline _pipeline = new HttpPipeline(HttpClientTransport.Shared);

        public EmailClient(string connectionString)
        {
            _endpoint = connectionString.Split(';').First(p => p.StartsWith("endpoint=")).Substring("endpoint=".Length);
        }

        public Response<SendEmailResult> Send(EmailMessage message)
        {
            Request request = _pipeline.CreateRequest();
            request.Method = RequestMethod.Post;
            request.Uri.Reset(new Uri(_endpoint + "emails:send"));
            request.Headers.Add("Content-Type", "application/json");
            request.Content = RequestContent.Create(JsonSerializer.SerializeToUtf8Bytes(message, JsonSerializerOptions.Web));
            Response response = _pipeline.SendRequest(request, default);
            if (response.IsError)
            {
                throw new RequestFailedException(response);
            }
            string id = JsonDocument.Parse(response.ContentStream).RootElement.GetProperty("id").GetString();
            return Response.FromValue(new SendEmailResult(id), response);
        }
    }
}

namespace Azure.Communication.Email.Models
{
    public record EmailAddress(string Email);
    public record EmailContent(string Subject) { public string PlainText { get; set; } }
    public record EmailRecipients(List<EmailAddress> To, List<EmailAddress> CC, List<EmailAddress> BCC);
    public record EmailMessage(string Sender, EmailContent Content, EmailRecipients Recipients);
    public record SendEmailResult(string MessageId);
}
