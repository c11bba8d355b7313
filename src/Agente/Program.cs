using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using rentaTra.Agente.Services;

namespace rentaTra.Agente
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for dialogs, the clipboard and other
        /// COM-based controls.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Erros de UI (thread principal): continua rodando e mostra aviso
            // em vez de fechar o programa sem ninguém entender
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // In CatchException mode, UI-thread errors come here instead of ending the message
            // loop.
            Application.ThreadException += (s, e) => TratarErroFatal(e.Exception);

            // Erros em outras threads
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                TratarErroFatal(e.ExceptionObject as Exception ?? new Exception("Erro desconhecido."));

            // Erros de tasks (async) não observados
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                // This event fires only when a faulted task is garbage collected, so the warning
                // can appear long after the failure.
                TratarErroFatal(e.Exception);
                // Marking the exception observed keeps the runtime from escalating it further.
                e.SetObserved();
            };

            // The exception mode and handlers are set before any form exists, because
            // SetUnhandledExceptionMode throws once a window has been created.
            ApplicationConfiguration.Initialize();
            // This call blocks until Form1 closes, which ends the program.
            Application.Run(new Form1());
        }

        /// <summary>
        /// Each step has its own catch, so a failed log write still shows the warning and this
        /// handler never throws.
        /// </summary>
        private static void TratarErroFatal(Exception ex)
        {
            // Grava log para o suporte, sem derrubar o programa
            try { LogArquivoService.Gravar(DateTime.Now, $"❌ ERRO NÃO TRATADO: {ex}"); } catch { }
            try
            {
                MessageBox.Show(
                    "Ocorreu um erro inesperado e uma operação foi interrompida:\n\n" +
                    ex.Message + "\n\nO Agente continua rodando. Se isso se repetir, envie o log para o suporte.",
                    "rentaTra Agente - Erro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
        }
    }
}
