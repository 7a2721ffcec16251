using PridaNix.Models;
using PridaNix.Services;
using Xunit;

namespace PridaNix.Tests;

public class TransactionLogRulesTests
{
    [Fact]
    public void BuildTransactions_SetsCommitted()
    {
        var entries = new List<LogEntry>
        {
            new() { TransactionId = "0000:00000001", Operation = "LOP_BEGIN_XACT", TransactionName = "INSERT" },
            new() { TransactionId = "0000:00000001", Operation = "LOP_COMMIT_XACT" },
        };
        var txns = TransactionLogService.BuildTransactions(entries);
        Assert.Equal(TransactionStatus.Committed, Assert.Single(txns).Status);
    }
}
