/*
 * Lists thirteen authority storage actions numbered 0 to 12; the zero and default value is
 * Deposit, not a None entry.
 */
namespace RunicStorage.Runtime;

internal enum AuthorityStorageAction
{
    Deposit = 0,
    Withdraw = 1,
    TakeAll = 2,
    QuickStack = 3,
    Restock = 4,
    Sort = 5,
    SetRules = 6,
    Inspect = 7,
    StackMatching = 8,
    MoveSlot = 9,
    PreviewOrganize = 10,
    Organize = 11,
    ExchangeWithdraw = 12,
}
