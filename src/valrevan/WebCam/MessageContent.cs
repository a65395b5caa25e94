/*
 * Holds an email, a message text and a time string. The two-argument constructor stamps the local
 * time as yyyy-MM-dd HH:mm:ss, while the empty constructor leaves all three null.
 */
using System;

namespace valrevan.WebCam
{
    class MessageContent
    {
        public string Email { get; set; }
        public string Message { get; set; }
        public string Time { get; set; }

        public MessageContent()
        {
        }
        public MessageContent(string Email, string Message)
        {
            this.Email = Email;
            this.Message = Message;
            Time = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); 
        }
    }
}
