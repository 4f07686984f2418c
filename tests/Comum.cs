using System;
using System.IO;
using Xunit;

// As janelas do Windows Forms no Mono não gostam de várias threads ao mesmo tempo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AssistenteCalibracao.Testes
{
    static class Comum
    {
        /// <summary>Uma pasta nova e vazia para o teste.</summary>
        public static string Pasta()
        {
            string p = Path.Combine(Path.GetTempPath(), "assistente-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(p);
            return p;
        }
    }
}
