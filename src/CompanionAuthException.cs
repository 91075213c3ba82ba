using System;

// Thrown by CompanionApi on HTTP 401: a wrong account or password at sign-in, or a session the
// service has ended.
public class CompanionAuthException : Exception {
    public CompanionAuthException(string message) : base(message) { }
}
