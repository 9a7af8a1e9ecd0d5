namespace ElviRel.Utils
{
    /// <summary>
    /// Textos do comando Tag de Fiação (TagFiacaoCmd).
    /// </summary>
    internal static class Strings
    {
        public const string semLicenca_title = "Licença";
        public const string semLicenca_msg = "Nenhuma licença válida foi encontrada. Entre com sua conta para usar este comando.";
        public const string authTitle = "Autenticação";
        public const string authMessage = "Sessão não encontrada. Faça login para usar este comando.";
        public const string viewType_title = "Vista inválida";
        public const string taggingViewType_msg = "As tags de fiação não podem ser colocadas em vistas 3D nem em tabelas. Abra uma planta.";
        public const string jsonMissing_title = "Circuitos não encontrados";
        public const string jsonMissing_msg = "Nenhum circuito por conduíte foi encontrado. Execute o dimensionamento de circuitos antes de colocar as tags de fiação.";
        public const string runtimeError_title = "Erro";
        public const string tagCreate_transName = "Criar tags de fiação";
        public const string tagFamilyMissing_title = "Família de tag não encontrada";
        public const string tagFamilyMissing_msg = "A família de tag \"";
        public const string tagFamilyMissing_msg2 = "\" não está carregada no projeto. Carregue-a ou escolha outra na configuração.";
        public const string selectConduit_prompt = "Selecione o conduíte";
        public const string noJsonForConduit_title = "Sem circuitos";
        public const string noJsonForConduit_msg = "Não há circuitos registrados para este conduíte.";
        public const string pickNewPosition_prompt = "Clique na nova posição das tags";
        public const string manualTag_transName = "Mover tags de fiação";
        public const string selectConduitAlign_prompt = "Selecione o conduíte para alinhar as tags ao centro";
        public const string centerTag_transName = "Alinhar tags de fiação ao conduíte";
        public const string selectConduitDeleteTag_prompt = "Selecione o conduíte cujas tags serão apagadas";
        public const string deleteTag_transName = "Apagar tags de fiação";
        public const string settingsSaveFailed_msg = "Não foi possível salvar a configuração. Verifique se a pasta de configurações pode ser gravada.";
    }
}
