/*
 * Tests of the transaction view models that run without WPF: the confirmation's confirm and
 * decline answers, the EBICS screen's choice between a stored and a typed password, and the
 * payment order screen's return on expiry. The view models get small fakes of their service
 * interfaces; no WPF type is touched at runtime.
 */
using System.Collections.Concurrent;
using System.Security;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.Security.SmartVerify.App.ViewModels;
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos;
using Torderel.Security.SmartVerify.Utilities;
using Xunit;

namespace Torderel.Security.SmartVerify.Tests;

// Without the alias, SmartCard would name the namespace Torderel.Security.SmartVerify.SmartCard.
using SmartCard = Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos.SmartCard;

/// <summary>
/// Each test builds its own fakes. Commands are run by awaiting the delegate inside FakeCommand, so
/// async command bodies finish before the asserts.
/// </summary>
public class TransactionViewModelTests
{
    /// <summary>
    /// An empty value list shared by every entity whose values don't matter to these tests.
    /// </summary>
    private static readonly TransactionValueEntity[] NoValues = Array.Empty<TransactionValueEntity>();

    /// <summary>
    /// Turns a SecureString into an ordinary string so that fakes can record what was passed. The
    /// unprotected character copy is disposed when the method returns.
    /// </summary>
    internal static string Read(SecureString secureString)
    {
        using var chars = secureString.ToUnprotectedCharacters();
        return new string(chars.Values);
    }

    /// <summary>
    /// ICommand.Execute returns void, so the stored delegate is called to get a task to await. This
    /// only works because FakeCommandFactory.CreateAsync returns a FakeCommand.
    /// </summary>
    internal static Task Run(ICommand command) => ((FakeCommand)command).Execute(null);

    [Fact]
    public async Task Confirmation_AnswersConfirmOrDecline_ThenShowsItsTextAndTheOverview_OrShowsTheError()
    {
        var (transactions, navigator, main) = (new FakeTransactionsService(), new FakeNavigator(), new FakeMainViewModel());
        var viewModel = new ConfirmationTransactionViewModel(NullLogger<ConfirmationTransactionViewModel>.Instance, transactions, navigator, main, new FakeCommandFactory());
        // The confirm, decline and timeout texts given here are what the view model is expected to
        // show later as TransitionText.
        viewModel.Show(new ConfirmationTransactionEntity("t1", DateTime.UtcNow, "Title", "Description", "OK", "No", "Confirmed.", "Declined.", "Timed out.", NoValues, NoValues));

        await Run(viewModel.ConfirmCommand);
        // Confirm is expected to post the word "confirm" where the password argument goes.
        Assert.Equal(("t1", "confirm"), transactions.Answers.Single());
        Assert.Equal("Confirmed.", main.TransitionText);
        Assert.Equal(typeof(IOverviewViewModel), navigator.Targets.Single());

        await Run(viewModel.DeclineCommand);
        Assert.Equal(("t1", "decline"), transactions.Answers.Last());
        Assert.Equal("Declined.", main.TransitionText);

        // With a failed result, the error name should appear in ErrorText, no transition text
        // should be set and no navigation should happen, so the count stays at two.
        transactions.Result = TmsApiError.HttpRequest;
        main.TransitionText = null;
        await Run(viewModel.ConfirmCommand);
        Assert.Contains("HttpRequest", main.ErrorText);
        Assert.Null(main.TransitionText);
        Assert.Equal(2, navigator.Targets.Count);
    }

    [Fact]
    public async Task Ebics_UsesTheStoredPasswordUnlessEnforced_PostsNothingWithoutOne_AndStoresATypedOneAfterSuccess()
    {
        var (transactions, navigator, main) = (new FakeTransactionsService(), new FakeNavigator(), new FakeMainViewModel());
        var (passwords, settings) = (new FakeEbicsPasswordService(), new FakeUserSettingsService());

        // Each call makes a fresh view model over the same fakes, so answers, saved passwords and
        // save counts add up across the steps below.
        EbicsTransactionViewModel Show(bool enforcePasswordInput)
        {
            var viewModel = new EbicsTransactionViewModel(NullLogger<EbicsTransactionViewModel>.Instance, transactions, passwords, settings, navigator, main, new FakeCommandFactory());
            viewModel.Show(new EbicsTransactionEntity("t1", "key1", "Title", "Description", "OK", "No", "Confirmed.", "Declined.", "Timed out.", "Key one", enforcePasswordInput, DateTime.UtcNow, NoValues, NoValues));
            return viewModel;
        }

        // A stored password is used while the box is empty; it is neither stored again nor saved.
        passwords.Stored["key1"] = "stored";
        // An empty SecureString counts as nothing typed, so the stored password is decrypted and
        // posted.
        await Show(false).ConfirmAsync(new SecureString());
        Assert.Equal(("t1", "stored"), transactions.Answers.Single());
        Assert.Empty(passwords.Saved);
        Assert.Equal(0, settings.SaveCalls);
        Assert.Equal("Confirmed.", main.TransitionText);

        // Enforced input deletes the stored password (and saves that) and then needs a typed one.
        var enforced = Show(true);
        // Enforced input deletes the stored entry and saves the settings once. Nothing was typed,
        // so nothing is posted, and Message explains why.
        await enforced.ConfirmAsync(new SecureString());
        Assert.False(passwords.Stored.ContainsKey("key1"));
        Assert.Equal(1, settings.SaveCalls);
        Assert.NotEmpty(enforced.Message);
        Assert.Single(transactions.Answers);

        // Nothing stored and nothing typed: a message, no post.
        var empty = Show(false);
        // A password made of a single space is treated like an empty one: a message appears and
        // nothing is posted.
        await empty.ConfirmAsync(" ".ToSecureString());
        Assert.NotEmpty(empty.Message);
        Assert.Single(transactions.Answers);

        // A failed post stores nothing.
        transactions.Result = TmsApiError.NotSuccessful;
        // key1 was deleted above, so only the typed password can be used. It is posted, but
        // because the post fails it is not stored.
        await Show(true).ConfirmAsync("typed".ToSecureString());
        Assert.Equal(("t1", "typed"), transactions.Answers.Last());
        Assert.Contains("NotSuccessful", main.ErrorText);
        Assert.Empty(passwords.Saved);

        // A typed password is stored under the key's id and name after a successful post, then saved.
        transactions.Result = TmsApiError.None;
        var saveCalls = settings.SaveCalls;
        // Two more save calls are expected: one from the enforced deletion and one after the typed
        // password is stored.
        await Show(true).ConfirmAsync("typed".ToSecureString());
        Assert.Equal(("key1", "Key one", "typed"), passwords.Saved.Single());
        Assert.Equal(saveCalls + 2, settings.SaveCalls);
        // Only the two successful posts navigate. Failures and missing passwords keep the screen
        // in place.
        Assert.Equal(2, navigator.Targets.Count);

        // Declining posts "decline" and shows the decline text, whatever the password settings.
        await Run(Show(false).DeclineCommand);
        Assert.Equal(("t1", "decline"), transactions.Answers.Last());
        Assert.Equal("Declined.", main.TransitionText);
    }

    [Fact]
    public void PaymentOrder_ExpiryOfTheShownTransaction_ShowsItsTimeoutTextAndTheOverview()
    {
        var (transactions, navigator, main) = (new FakeTransactionsService(), new FakeNavigator(), new FakeMainViewModel());
        // A real container resolves PaymentOrderViewModel from these registrations, so the test
        // doesn't depend on its constructor's parameters.
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<ITransactionsService>(transactions)
            .AddSingleton<IViewModelNavigator>(navigator)
            .AddSingleton<IMainViewModel>(main)
            .AddSingleton<ICommandFactory, FakeCommandFactory>()
            .AddTransient<IConfirmationTransactionViewModel, ConfirmationTransactionViewModel>()
            .AddSingleton<IPaymentOrderViewModel, PaymentOrderViewModel>()
            .BuildServiceProvider();
        var paymentOrder = services.GetRequiredService<IPaymentOrderViewModel>();
        paymentOrder.Show(new ConfirmationTransactionEntity("t1", DateTime.UtcNow, "Title", "Description", "OK", "No", "Confirmed.", "Declined.", "Timed out.", NoValues, NoValues));
        // The navigator reports the payment order as the shown view model, which expiry handling
        // is expected to check before reacting.
        navigator.CurrentViewModel = paymentOrder;

        // Expiry of a different id must change nothing.
        transactions.Expire("t2");
        Assert.Null(main.TransitionText);
        Assert.Empty(navigator.Targets);

        // Expiry of the shown id should show that entity's timeout text and return to the
        // overview.
        transactions.Expire("t1");
        Assert.Equal("Timed out.", main.TransitionText);
        Assert.Equal(typeof(IOverviewViewModel), navigator.Targets.Single());
    }

    /// <summary>
    /// An ICommand whose async delegate tests can await directly. CanExecute is always true, and
    /// CanExecuteChanged drops its handlers.
    /// </summary>
    internal sealed class FakeCommand : ICommand
    {
        public Func<object, Task> Execute { get; init; }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// Called through the interface, the task is started but not awaited.
        /// </summary>
        void ICommand.Execute(object parameter) => Execute(parameter);
    }

    internal sealed class FakeCommandFactory : ICommandFactory
    {
        /// <summary>
        /// Plain commands come back null; the tests only run commands made by CreateAsync.
        /// </summary>
        public ICommand Create(Action<object> execute, Func<object, bool> canExecute = null) => null;

        public ICommand CreateAsync(Func<object, Task> execute, Func<object, bool> canExecute = null) => new FakeCommand { Execute = execute };
    }

    internal sealed class FakeNavigator : IViewModelNavigator
    {
        public List<Type> Targets { get; } = new();

        public object CurrentViewModel { get; set; }

        public event EventHandler CurrentViewModelChanged { add { } remove { } }

        /// <summary>
        /// Records the requested view model type and returns null, which the tested view models are
        /// expected to ignore.
        /// </summary>
        public TViewModel NavigateTo<TViewModel>() where TViewModel : class
        {
            Targets.Add(typeof(TViewModel));
            return null;
        }
    }

    internal sealed class FakeMainViewModel : IMainViewModel
    {
        public IMenuBarViewModel MenuBarViewModel => null;

        public object CurrentViewModel => null;

        public string ErrorText { get; set; }

        public string TransitionText { get; set; }
    }

    private sealed class FakeTransactionsService : ITransactionsService
    {
        public List<(string, string)> Answers { get; } = new();

        public TmsApiError Result { get; set; }

        public IDictionary<string, TransactionEntity> TransactionEntities { get; } = new Dictionary<string, TransactionEntity>();

        public event EventHandler<string> TransactionEntityAdded { add { } remove { } }

        public event EventHandler<string> TransactionEntityRemoved { add { } remove { } }

        /// <summary>
        /// Only the expired event keeps its handlers, so Expire can raise it; the other events drop
        /// their subscriptions.
        /// </summary>
        public event EventHandler<string> TransactionEntityExpired;

        public event EventHandler<string> TransactionEntityPosted { add { } remove { } }

        /// <summary>
        /// Records the id and the password as text, then returns whatever result the test last set.
        /// </summary>
        public Task<TmsApiError> RespondTransactionAsync(string transactionId, SecureString password)
        {
            Answers.Add((transactionId, Read(password)));
            return Task.FromResult(Result);
        }

        public Task<TmsApiError> UpdateTransactionsAsync() => Task.FromResult(Result);

        public void Expire(string transactionId) => TransactionEntityExpired?.Invoke(this, transactionId);
    }

    /// <summary>
    /// Keeps passwords by EBICS id; the "encrypted" form is the password with a prefix.
    /// </summary>
    private sealed class FakeEbicsPasswordService : IEbicsPasswordService
    {
        public Dictionary<string, string> Stored { get; } = new();

        public List<(string, string, string)> Saved { get; } = new();

        /// <summary>
        /// Returns an empty string when nothing is stored under the id, and the view model is
        /// expected to treat that as no stored password.
        /// </summary>
        public Task<string> GetEncryptedPasswordAsync(string ebicsId) =>
            Task.FromResult(Stored.TryGetValue(ebicsId, out var password) ? "enc:" + password : string.Empty);

        /// <summary>
        /// Removes the prefix that GetEncryptedPasswordAsync added.
        /// </summary>
        public Task<SecureString> DecryptPasswordAsync(string encryptedPassword) =>
            Task.FromResult(encryptedPassword["enc:".Length..].ToSecureString());

        public Task SavePasswordAsync(string ebicsId, string ebicsName, SecureString password)
        {
            Saved.Add((ebicsId, ebicsName, Read(password)));
            return Task.CompletedTask;
        }

        public Task DeletePasswordAsync(string ebicsId)
        {
            Stored.Remove(ebicsId);
            return Task.CompletedTask;
        }
    }

    internal sealed class FakeUserSettingsService : IUserSettingsService
    {
        /// <summary>
        /// Counts SaveAsync calls so the EBICS test can tell when settings were written.
        /// </summary>
        public int SaveCalls { get; private set; }

        public SecureProxySettings ProxySettings { get; } = new();

        public LoggingSettings LoggingSettings { get; } = new();

        /// <summary>
        /// SmartCards is null, so the tested view models are expected not to touch it.
        /// </summary>
        public ConcurrentDictionary<string, SmartCard> SmartCards => null;

        public Task LoadAsync() => Task.CompletedTask;

        public Task SaveAsync()
        {
            SaveCalls++;
            return Task.CompletedTask;
        }
    }
}
