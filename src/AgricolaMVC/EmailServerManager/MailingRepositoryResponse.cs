/*
 * Result of a mailing call: a success flag and a message.
 */
namespace AgricolaMVC.EmailServerManager
{
    public class MailingRepositoryResponse
    {
        public bool Succesful { get; set; }
        public string Message { get; set; }
    }
}
