/*
 * Exercises ClTrataErro.Main against SqlServerStub, which the static constructor starts on the
 * port Conexao names. Each test builds an exception through Lanca and calls Main with a module
 * name and sometimes SQL. It then checks the returned text and, in some tests, the log file.
 * Constraint tests expect messages looked up by constraint name in the table file.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using TRATAERRO_NET_CS;
using Xunit;

// Uma classe só: todos os testes gravam o mesmo LogErro/LogErro.txt e não correm em paralelo.
public class ClTrataErroTestes
{
    const string Conexao = "Data Source=127.0.0.1,14330;User ID=sa;Password=x;Encrypt=False";

    /// <summary>
    /// Runs once before any test uses the class, so the listener is up before the first
    /// SqlConnection opens.
    /// </summary>
    static ClTrataErroTestes() => SqlServerStub.Servidor.Inicia(14330, "SYS_Constrains.tsv");

    static Exception Lanca(string Mensagem)
    {
        // Throwing fills StackTrace and makes Lanca the failing method that the expected log lines
        // name.
        try { throw new InvalidOperationException(Mensagem); }
        catch (Exception Erro) { return Erro; }
    }

    /// <summary>
    /// Every test writes to this same file, so checks use Contains rather than equality.
    /// </summary>
    static string Log => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogErro", "LogErro.txt"));

    [Fact]
    public void MainComSqlDevolveMensagemESqlEGravaLog()
    {
        string lRetorno = new ClTrataErro().Main(Lanca("Falha 'A'"), "Vendas", "SELECT 'x'");

        // Each single quote in the message and the SQL is expected back as a space.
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

    [Theory]
    [InlineData("Violation of PRIMARY KEY constraint 'PK_Cliente'.", "Cliente já cadastrado.")]
    [InlineData("conflicted with the FOREIGN KEY constraint \"FK_Pedido_Cliente\", column 'Id'.", "Cliente sem cadastro.")]
    [InlineData("Cannot insert duplicate key with unique index 'IX_Cliente_CPF'.", "CPF já cadastrado.")]
    [InlineData("Conflito com REFERENCE \"FK_Pedido_Cliente\"", "Cliente sem cadastro.")]
    public void ConstraintDevolveMensagemDoBanco(string Mensagem, string Esperada)
    {
        Assert.Equal(Esperada, new ClTrataErro(new SqlConnection(Conexao)).Main(Lanca(Mensagem), "."));
    }

    [Fact]
    public void MainComSqlDevolveSoMensagemDoBancoEGravaSql()
    {
        string lRetorno = new ClTrataErro(new SqlConnection(Conexao)).Main(Lanca("PRIMARY KEY constraint 'PK_Cliente'."), "Vendas", "INSERT C");

        Assert.Equal("Cliente já cadastrado.", lRetorno);
        Assert.Contains("Vendas :: TRATAERRO_NET_CS.Tests :: Lanca :: Cliente já cadastrado.\r\n --SQL-->>INSERT C", Log);
    }

    [Fact]
    public void ConstraintSemMensagemDevolveObs()
    {
        // Expects this text when the lookup returns no row for the name.
        Assert.Equal("OBS: Mensagem não cadastrada no banco de dados --> PK_Outra",
            new ClTrataErro(new SqlConnection(Conexao)).Main(Lanca("PRIMARY KEY constraint 'PK_Outra'."), "."));
    }

    [Fact]
    public void SemConexaoUsaStringDeConexaoDoConfig()
    {
        // No connection is passed, yet the table's message is expected, so ClTrataErro must reach
        // the stub on its own.
        Assert.Equal("CPF já cadastrado.", new ClTrataErro().Main(Lanca("with unique index 'IX_Cliente_CPF'."), "."));
    }
}
