/*
 * Exception subclass with no added members; its constructors pass the message and inner exception
 * straight to the base Exception.
 */
using System;

namespace rallezo.Services.Printing.Models;

public class PrintRunValidationException : Exception
{
    public PrintRunValidationException() { }
    public PrintRunValidationException(string message) : base(message) { }
    public PrintRunValidationException(string message, Exception inner) : base(message, inner) { }
}
