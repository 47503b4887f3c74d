/*
 * Pairs a user name and a password as plain string properties.
 */
namespace AgricolaData.ViewModel.EmailViewModels
{
    public class Credenciales
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
