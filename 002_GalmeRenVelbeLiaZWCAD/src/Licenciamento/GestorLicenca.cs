namespace GalmeRen.VelbeLia.ZWCAD.Licenciamento;

/// <summary>
/// Estado da licença no aplicativo. Decide, sem usar a rede, se o plugin pode
/// ser usado: a assinatura da última resposta do servidor precisa bater com a
/// chave pública, a máquina tem que ser esta, a data de validade tem que estar
/// em dia e a revalidação online, dentro do período de tolerância (7 dias).
/// Assim, licença que vence, que não é paga ou que é liberada do painel tira o
/// acesso da máquina por conta própria, sem depender de internet no momento do uso.
/// </summary>
internal static class GestorLicenca
{
    static readonly object Trava = new();
    static readonly TimeSpan Intervalo = TimeSpan.FromHours(4);
    static LicencaInfo? _info;
    static string _payload = "", _assinatura = "", _chave = "", _motivoSemInfo = "";
    static long _visto, _vistoGravado;
    static System.Threading.Timer? _timer;
    static int _validando;
    static DateTime _ultimaTentativaUtc = DateTime.MinValue;

    /// <summary>True quando há licença verificada neste aplicativo.</summary>
    public static bool Permitido { get; private set; }

    /// <summary>Texto para mostrar ao usuário (estado da licença ou motivo do bloqueio).</summary>
    public static string Motivo { get; private set; } = "Licença não verificada.";

    public static LicencaInfo? Info => _info;

    public static string Chave => _chave;

    public static DateTime UltimaValidacaoUtc => _info?.EmitidoUtc ?? DateTime.MinValue;

    public static event Action? Mudou;

    /// <summary>Lê a licença gravada nesta máquina e inicia a revalidação em segundo plano.</summary>
    public static void Iniciar()
    {
        lock (Trava)
        {
            var cache = LicencaCache.Ler();
            if (cache != null)
            {
                _chave = cache.Chave;
                _visto = cache.Visto;
                _vistoGravado = cache.Visto;
                if (Assinatura.Verificar(cache.Payload, cache.Assinatura))
                {
                    _info = LicencaInfo.Ler(cache.Payload);
                    _payload = cache.Payload;
                    _assinatura = cache.Assinatura;
                }
            }
            Reavaliar();
        }
        // The first background validation runs 8 seconds after start, then every 4 hours.
        _timer = new System.Threading.Timer(estado => { _ = ValidarAsync(); }, null,
            TimeSpan.FromSeconds(8), Intervalo);
    }

    public static void Parar()
    {
        try { _timer?.Dispose(); } catch { }
    }

    /// <summary>
    /// Pode usar o plugin agora (janela da paleta aberta ou comando executado).
    /// Se a última revalidação tem mais de 4 horas (e a última tentativa, mais
    /// de 15 min), dispara uma validação em segundo plano.
    /// </summary>
    public static bool Ok(out string motivo)
    {
        lock (Trava)
        {
            Reavaliar();
            motivo = Motivo;
        }

        // Read outside the lock; the check is advisory and only decides whether to start a
        // background validation.
        var precisaRevalidar = _info != null && DateTime.UtcNow - _info.EmitidoUtc > Intervalo &&
                               DateTime.UtcNow - _ultimaTentativaUtc > TimeSpan.FromMinutes(15);
        if (precisaRevalidar) _ = ValidarAsync();

        return Permitido;
    }

    /// <summary>Reacerta Permitido/Motivo a partir do estado atual, sem bater na rede.</summary>
    static void Reavaliar()
    {
        var estavaPermitido = Permitido;
        var motivoAnterior = Motivo;
        Avaliar(out var permitido, out var motivo);
        Permitido = permitido;
        Motivo = motivo;

        // Registra o "relógio andado pra frente": só em uso (nunca durante a
        // validação de rede) e sem nunca voltar atrás, para não dar falso
        // "relógio atrasado" depois de um tempo sem usar o plugin.
        var agora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // _visto only moves forward, so setting the clock back never lowers the last seen time.
        if (agora > _visto) _visto = agora;
        // Writes the cache only after _visto has advanced more than an hour past the last saved
        // value, so frequent Ok calls do not rewrite the file each time.
        if (_info != null && _visto - _vistoGravado > 3600) GravarCache(); // no máximo 1 gravação por hora

        // Mudou fires only when permission or message changes, and a subscriber exception is
        // swallowed so evaluation still finishes.
        if (estavaPermitido != Permitido || motivoAnterior != Motivo)
        {
            try { Mudou?.Invoke(); } catch { }
        }
    }

    static void Avaliar(out bool permitido, out string motivo)
    {
        permitido = false;
        if (!ChavePublica.Configurada)
        {
            motivo = "Esta versão do plugin foi gerada sem a chave de licença. Reinstale a versão oficial.";
            return;
        }
        var i = _info;
        if (i == null)
        {
            motivo = !string.IsNullOrEmpty(_motivoSemInfo)
                ? _motivoSemInfo
                : "Licença não ativada neste computador. Clique em \"Licença\" e informe a sua chave.";
            return;
        }
        if (!string.Equals(i.Maquina, MaquinaId.Id, StringComparison.OrdinalIgnoreCase))
        {
            motivo = "Esta licença foi emitida para outro computador. Ative-a novamente em \"Licença\".";
            return;
        }
        var agora = DateTime.UtcNow;
        // Datas do próprio payload assinado pelo servidor: se o relógio
        // andou para trás (emitido depois de agora, ou antes do
        // último agora visto aqui), o usuário provavelmente está tentando
        // estender o uso. 24h de folga cobre fuso horário
        // sem ser folga de sobra pra manipulação. Não afeta quem usa o
        // plugin pela primeira vez (cache ainda sem registro).
        if (agora < i.EmitidoUtc.AddDays(-1) ||
            (_visto > 0 && agora < DateTimeOffset.FromUnixTimeSeconds(_visto).UtcDateTime.AddDays(-1)))
        {
            motivo = "O relógio do Windows está atrasado em relação à última validação. " +
                     "Acerte a data e a hora e valide a licença.";
            return;
        }
        if (!i.Permite)
        {
            motivo = MensagemSituacao(i);
            return;
        }
        // Expiry compares local dates, so the license still works for the whole day of ValidaAte.
        if (i.ValidaAte.HasValue && DateTime.Today > i.ValidaAte.Value.Date)
        {
            motivo = "A licença venceu em " + i.ValidaAte.Value.ToString("dd/MM/yyyy") + ". Renove-a com a GalmeRen.";
            return;
        }
        // This limit comes from the signed payload, so it moves only when a new server reply is
        // applied.
        if (agora > i.OfflineAteUtc)
        {
            motivo = "Não foi possível validar a licença na internet há mais de 7 dias. " +
                     "Conecte o computador à internet e clique em \"Validar agora\".";
            return;
        }
        permitido = true;
        motivo = DescreverAtiva(i);
    }

    static string MensagemSituacao(LicencaInfo i)
    {
        var validade = i.ValidaAte.HasValue ? i.ValidaAte.Value.ToString("dd/MM/yyyy") : "";
        switch (i.Situacao)
        {
            case "vencida":
                return "A licença venceu" + (validade != "" ? " em " + validade : "") + ". Renove-a com a GalmeRen.";
            case "nao_paga":
                return "A licença está marcada como não paga. Regularize o pagamento com a GalmeRen.";
            case "desativada":
                return "A conta de usuário está desativada. Fale com a GalmeRen.";
            default:
                return string.IsNullOrEmpty(i.Texto) ? "Licença sem permissão de uso." : i.Texto + ".";
        }
    }

    static string DescreverAtiva(LicencaInfo i)
    {
        var validade = i.ValidaAte.HasValue ? i.ValidaAte.Value.ToString("dd/MM/yyyy") : null;
        var dias = i.DiasRestantes;
        var sufixo = validade == null
            ? ""
            : " até " + validade + (dias.HasValue ? " (" + dias.Value + " dia" + (dias.Value == 1 ? "" : "s") + ")" : "");
        return (i.Situacao == "teste" ? "Período de teste" : "Licença ativa") + sufixo + ".";
    }

    /// <summary>Fala com o servidor, revalida a licença e atualiza o estado. Retorna false se não houve resposta.</summary>
    public static async Task<bool> ValidarAsync()
    {
        string chave;
        lock (Trava) { chave = _chave; }
        if (string.IsNullOrEmpty(chave)) return false;
        // Only one validation runs at a time; a concurrent call returns false at once, as if no
        // reply came.
        if (Interlocked.Exchange(ref _validando, 1) == 1) return false; // já tem uma validação rodando
        try
        {
            // Recording the attempt before the await makes Ok wait 15 minutes before retrying,
            // even if this call fails.
            _ultimaTentativaUtc = DateTime.UtcNow;
            var r = await LicencaClient.Validar(chave).ConfigureAwait(false);
            Aplicar(r, chave);
            // Returns true for any server reply, negative ones included; false only when the
            // network failed or the call threw.
            return r != null && !r.RedeFalhou;
        }
        catch
        {
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref _validando, 0);
        }
    }

    /// <summary>Ativa uma licença neste computador (chamado pela aba Licença).</summary>
    public static async Task<RespostaLicenca> AtivarAsync(string chave, bool forcar)
    {
        var r = await LicencaClient.Ativar(chave, forcar).ConfigureAwait(false);
        Aplicar(r, chave);
        return r;
    }

    /// <summary>Libera este computador para ativar a licença em outro.</summary>
    public static async Task<RespostaLicenca> LiberarAsync()
    {
        string chave;
        lock (Trava) { chave = _chave; }
        if (string.IsNullOrEmpty(chave))
            return new RespostaLicenca { Mensagem = "Não há licença ativada neste computador." };
        var r = await LicencaClient.Liberar(chave).ConfigureAwait(false);
        if (r.RedeFalhou) return r;
        // Liberado (ou já não estava mais ativado aqui): esquece do lado do app também.
        if (r.Ok || r.Codigo == "maquina_outra" || r.Codigo == "nao_ativada" || r.Codigo == "chave_invalida")
        {
            lock (Trava) { Esquecer("Este computador foi liberado. A licença pode ser ativada em qualquer computador: clique em \"Licença\" e informe a chave."); }
            // chave_invalida stays not Ok so the user is told the key itself no longer exists.
            if (!r.Ok && r.Codigo != "chave_invalida") r.Ok = true; // já está liberado, foi o que o usuário pediu
        }
        return r;
    }

    /// <summary>Aplica uma resposta do servidor sobre a licença local.</summary>
    static void Aplicar(RespostaLicenca r, string chave)
    {
        lock (Trava)
        {
            if (r.RedeFalhou)
            {
                Reavaliar(); // sem servidor: vale o que já estava decidido (validade e tolerância offline)
                return;
            }
            if (r.Ok)
            {
                var info = Assinatura.Verificar(r.Payload, r.Assinatura) ? LicencaInfo.Ler(r.Payload) : null;
                // A reply for another machine or with a bad signature leaves the stored license
                // untouched.
                if (info == null || !string.Equals(info.Maquina, MaquinaId.Id, StringComparison.OrdinalIgnoreCase))
                {
                    Reavaliar(); // assinatura inválida ou de outra máquina: ignora a resposta
                    return;
                }
                _info = info;
                _payload = r.Payload;
                _assinatura = r.Assinatura;
                _chave = info.Chave ?? chave;
                _motivoSemInfo = "";
                var agora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // _visto takes the largest of its current value, now and the server's issue time,
                // so a reply never moves it backward.
                _visto = Math.Max(_visto, Math.Max(agora, info.Emitido));
                GravarCache();
                Reavaliar();
                return;
            }
            // Chave inválida, ativação em outra máquina ou desativação pela GalmeRen: não pode mais usar aqui.
            var motivo = r.Codigo switch
            {
                "chave_invalida" => "A chave de licença não existe mais (conta removida ou chave trocada). Informe a chave atual em \"Licença\".",
                "maquina_outra" => "Esta licença passou a ser usada em outro computador" +
                                   (string.IsNullOrEmpty(r.MaquinaNome) ? "" : " (" + r.MaquinaNome + ")") +
                                   ". Para usar aqui, ative-a de novo em \"Licença\".",
                "nao_ativada" => "A licença foi liberada pela GalmeRen. Ative-a novamente em \"Licença\".",
                _ => null
            };
            // Unknown error codes keep the current license; only the three listed codes revoke it.
            if (motivo != null) Esquecer(motivo);
            else Reavaliar();
        }
    }

    /// <summary>Esquece a licença deste computador (memória e arquivo local). Chamada com a trava já tomada.</summary>
    static void Esquecer(string motivo)
    {
        _info = null;
        _payload = "";
        _assinatura = "";
        _chave = "";
        _motivoSemInfo = motivo;
        // The file is deleted so a restart cannot load the forgotten license again.
        LicencaCache.Apagar();
        Reavaliar();
    }

    /// <summary>Grava o cache atual. Chamada com a trava já tomada.</summary>
    static void GravarCache()
    {
        // _vistoGravado is updated even if the write below fails silently, which postpones the
        // next attempt by an hour.
        _vistoGravado = _visto;
        LicencaCache.Gravar(new LicencaCache.Dados
        {
            Chave = _chave,
            Payload = _payload,
            Assinatura = _assinatura,
            Visto = _visto
        });
    }
}
