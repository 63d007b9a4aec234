namespace RenvaLix.NINA.Nightfront.Import;
