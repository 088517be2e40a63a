/*
 * Declares a single method for handing an untyped object to an implementer.
 */
using System;
using System.Windows;

namespace Power_Quality_Analyser.ViewModels
{
    public interface IParameterReceiver
    {
        void ReceiveParameter(Object parameter);
    }
}
