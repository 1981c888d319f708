-- Mensagens das constraints, lidas por ClTrataErro.Mensagem (coluna 1: a mensagem).
CREATE TABLE SYS_Constrains (
    NomeConstraint varchar(128) NOT NULL PRIMARY KEY,
    Mensagem varchar(4000) NOT NULL
)
GO
CREATE PROCEDURE Sp_SYS_ConstrainsConsDS @NomeConstraint varchar(128)
AS
    SELECT NomeConstraint, Mensagem FROM SYS_Constrains WHERE NomeConstraint = @NomeConstraint
GO
