/*
 * Signs a user in to the active business: SignInAsync normalises the username, checks both fields
 * are filled, authenticates, loads the user's permissions and passes user and permissions to the
 * callback given at construction. Wrong credentials and DomainException messages appear in
 * Feedback; other exceptions leave the method.
 */
using Microsoft.Extensions.DependencyInjection;
using LannoLin.Application.Services;
using LannoLin.Domain.Common;
using LannoLin.Domain.Entities;

namespace LannoLin.Desktop.ViewModels;

public sealed class LoginViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private readonly ActiveBusinessContext _ctx;
    /// <summary>
    /// Awaited after a successful sign-in with the user and the permission strings from the
    /// authorization service.
    /// </summary>
    private readonly Func<User, HashSet<string>, Task> _onAuthenticated;
    private string _username = string.Empty;
    private string _password = string.Empty;
    private string _feedback = string.Empty;

    public LoginViewModel(IServiceProvider services, ActiveBusinessContext ctx, Func<User, HashSet<string>, Task> onAuthenticated)
    {
        _services = services;
        _ctx = ctx;
        _onAuthenticated = onAuthenticated;
        SignInCommand = new AsyncRelayCommand(_ => SignInAsync());
    }

    public string Username { get => _username; set => SetProperty(ref _username, value); }

    /// <summary>Starts as "", not null: PasswordBoxAssist only hooks the box when the bound value changes.</summary>
    public string Password { get => _password; set => SetProperty(ref _password, value); }
    public string Feedback { get => _feedback; set => SetProperty(ref _feedback, value); }
    public AsyncRelayCommand SignInCommand { get; }

    private async Task SignInAsync()
    {
        // AuthService stores and looks up usernames trimmed and lower-cased.
        var username = Username.Trim().ToLowerInvariant();
        // Only the username is trimmed; a password made of spaces still counts as entered.
        if (username.Length == 0 || string.IsNullOrEmpty(Password))
        {
            Feedback = "Enter your username and password.";
            return;
        }
        try
        {
            // Clears the message left by an earlier attempt.
            Feedback = string.Empty;
            // One scope serves both the authentication and the permission lookup.
            using var scope = _services.CreateScope();
            var user = await scope.ServiceProvider.GetRequiredService<IAuthService>().AuthenticateAsync(_ctx.Business.Id, username, Password);
            if (user is null)
            {
                Feedback = "Invalid username or password.";
                return;
            }
            var permissions = await scope.ServiceProvider.GetRequiredService<IAuthorizationService>().GetUserPermissionsAsync(user.Id);
            // Cleared only on success, before the callback runs; a failed attempt keeps the typed
            // password.
            Password = string.Empty;
            await _onAuthenticated(user, permissions);
        }
        catch (DomainException ex) { Feedback = ex.Message; }
    }
}
