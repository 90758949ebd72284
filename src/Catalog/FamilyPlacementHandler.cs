using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Strings = Resources.Strings;

namespace Catalog
{
    /// <summary>
    /// Carrega no projeto ativo a família baixada pelo painel de Famílias e pede ao Revit que
    /// comece a inserção do primeiro tipo. Roda no contexto da API (ExternalEvent); o resultado
    /// volta ao painel por ResultCallback.
    /// </summary>
    public class FamilyPlacementHandler : IExternalEventHandler
    {
        public string FamilyPath;

        public string FamilyName;

        public Action<bool, string> ResultCallback;

        public void Execute(UIApplication app)
        {
            bool ok = false;
            string mensagem;
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                Document doc = uidoc?.Document;
                if (doc == null || doc.IsFamilyDocument)
                {
                    mensagem = "Abra um projeto para carregar " + FamilyName + ".";
                }
                else
                {
                    Family familia;
                    using (var t = new Transaction(doc, Strings.LoadButton()))
                    {
                        t.Start();
                        // A family already in the project is replaced by the downloaded version.
                        doc.LoadFamily(FamilyPath, new Analysis.FamilyLoadOptions(), out familia);
                        t.Commit();
                    }
                    FamilySymbol tipo = familia?.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().FirstOrDefault();
                    if (tipo == null)
                    {
                        mensagem = Strings.FamilyNotFound() + FamilyName;
                    }
                    else
                    {
                        uidoc.PostRequestForElementTypePlacement(tipo);
                        ok = true;
                        mensagem = FamilyName + " carregada no projeto.";
                    }
                }
            }
            catch (Exception ex)
            {
                mensagem = ex.Message;
            }
            ResultCallback?.Invoke(ok, mensagem);
        }

        public string GetName() => FamilyBrowserPage.FamiliesTitle;
    }
}
