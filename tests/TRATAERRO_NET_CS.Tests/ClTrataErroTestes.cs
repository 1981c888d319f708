using System;
using System.IO;
using TRATAERRO_NET_CS;
using Xunit;

// Uma classe só: todos os testes gravam o mesmo LogErro/LogErro.txt e não correm em paralelo.
public class ClTrataErroTestes
{
    static Exception Lanca(string Mensagem)
    {
        try { throw new InvalidOperationException(Mensagem); }
        catch (Exception Erro) { return Erro; }
    }

    static string Log => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogErro", "LogErro.txt"));

    [Fact]
    public void MainComSqlDevolveMensagemESqlEGravaLog()
    {
        string lRetorno = new ClTrataErro().Main(Lanca("Falha 'A'"), "Vendas", "SELECT 'x'");

        Assert.Equal("Falha  A \r\n --SQL-->>SELECT  x ", lRetorno);
        Assert.Contains("Vendas :: TRATAERRO_NET_CS.Tests :: Lanca :: " + lRetorno, Log);
    }

    [Fact]
    public void MainComAppPathGravaPilhaNoLog()
    {
        Exception Erro = Lanca("Falha 'B'");

        Assert.Equal("Falha  B ", new ClTrataErro().Main(Erro, "."));
        Assert.Contains("TRATAERRO_NET_CS.Tests :: Lanca :: Falha  B  :: " + Erro.StackTrace, Log);
    }
}
