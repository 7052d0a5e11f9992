/*
 * Stand-in for the transaction server, its token server and the update feed: the JSON shapes they
 * exchange with the program. Property names are the JSON names (PascalCase), as the program
 * reads and writes them with default System.Text.Json options.
 */
namespace Torderel.Security.SmartVerify.Stubs;

/// <summary>The data file: the pending transactions and their lifetime from start.</summary>
public record TransactionsFile(int LifetimeMinutes, List<Transaction> Transactions);

public record TransactionIds(List<string> TransactionsIds);

public record Transaction(TransactionData TransactionData, ApplicationData? ApplicationData);

public record TransactionData(string TransactionId, string TransactionType, DateTimeOffset Timeout,
    ConfirmationData? ConfirmationData, EbicsData? EbicsData);

public record ApplicationData(string PubCert);

public record ConfirmationData(DisplayData DisplayData);

public record EbicsData(DisplayData DisplayData, string EbicsKeyId, string? EbicsKeyName, bool EnforcePasswordInput);

public record DisplayData(string TransactionTitle, string TransactionDescription,
    string TransactionConfirmBtnTitle, string TransactionDeclineBtnTitle,
    string TransactionConfirmMessage, string TransactionDeclineMessage,
    string TransactionTimeoutMessage, List<TransactionInformation> TransactionInformation);

public record TransactionInformation(string Title, string Text, int? Pos, int? OverviewPos);

/// <summary>The signed part of an answer.</summary>
public record Response(string EncryptedResponse, string TransactionHash);

public record ClientResponse(Response Response, string Signature);
