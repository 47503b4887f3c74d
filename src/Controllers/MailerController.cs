/*
 * Declares a controller class that defines no actions or members of its own.
 */
using System.Net.Mail;
using System.Web;
using System.Web.Mvc;

namespace ZalviDex.Controllers
{
    public class MailerController : Controller
    {
    }
}
