/// <summary>
/// Holds an RSA public key as an XML key-value string with only a modulus and an exponent. With no
/// private part, it can be used to check signatures but not to produce them.
/// </summary>
public static class SigningKey
{
    public const string Public = "<RSAKeyValue><Modulus>zt1qG+xejI8i+PcbSC+Sb9E60n4tkxjIDTx/RrSk1saZksVf7N8hW8/wx3BNpjne2CB80JZydMjS1BIuCgxrGSVBIVjqpvl7CDSR9tqLmgYOVe8BPW466aeKq0jkh7bvZ3Y6n/L08MT8OZ0qg1zj1sNb8Fc3dnAOlq2leRHb+yyG1pC3P6z2eVl550kLkbCM3frqPHzi9J5Pox5314D4bqohMvNoIgcMAFdWtFd1SQL/Ir+Ffzjrhhh8IU1v7fvDd4mqeEbAQEMOZHegocZRYEI6tp2WW4ePmwj0IJd4JZ9qE/UkIVqEH/snKTrllQMxgfju3N5OTRgjh2NMJWQRqPKGTkTuPJNycTs0UPoDMfGkVqzwUMIlbpIKwc4g5U23xvOPkiwfW4h2Um7+RFRzTlBpFMLiwAkf1FzZgic/aUr4MbFSma8T/HuSDmU+50abj0ajs+9Tx1D07JX8ZAKP/d4VXHTaNpbhPYW+rIKV1l6B7+iLQ/aL6V/eWOhSe7/9</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
