/*
 * Contract mapping a string of user data to an anonymized string.
 */
namespace Welletec.Coredump.Sender.Service;

internal interface IDataAnonymizer
{
    string AnonymizeUserData(string data);
}
