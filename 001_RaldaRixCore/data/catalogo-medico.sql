-- Catálogo médico de RaldaRix: esquema y semilla mínima con datos públicos reales.
-- Es la fuente de catalogo-medico.db, el archivo que abre MedicalCatalog.Open; el .db va
-- junto a este archivo en el repositorio y se copia a la salida de la compilación.
-- Tras cambiar este archivo, vuelva a generar el .db desde esta carpeta:
--     rm -f catalogo-medico.db && sqlite3 catalogo-medico.db < catalogo-medico.sql
-- Fuentes: DCI y formas (Petitorio Nacional Único de Medicamentos Esenciales, MINSA/DIGEMID);
-- marcas y titulares (registros públicos de sus titulares); CIE-10 (OMS/OPS, versión en español);
-- enfermedades raras (Orphanet, CC BY 4.0); alerta (FDA, dominio público); designación huérfana (EMA).

PRAGMA journal_mode = DELETE;

CREATE TABLE meta(key TEXT PRIMARY KEY, value TEXT NOT NULL);

CREATE TABLE drug_product(
    id INTEGER PRIMARY KEY, brand TEXT NOT NULL, dci TEXT NOT NULL, concentration TEXT, form TEXT,
    form_detail TEXT, presentation TEXT, units INTEGER, kind TEXT, registro_sanitario TEXT, holder TEXT,
    country TEXT, price_median REAL, category TEXT, source TEXT, keywords TEXT);
CREATE TABLE brand_alias(alias TEXT NOT NULL, brand TEXT NOT NULL);
CREATE TABLE drug_lexicon(dci TEXT PRIMARY KEY, form TEXT, unit TEXT, flags INTEGER NOT NULL DEFAULT 0, aliases TEXT);
CREATE TABLE drug_condition(dci_norm TEXT NOT NULL, condition TEXT NOT NULL, list_name TEXT, source TEXT);
CREATE TABLE cie10(id INTEGER PRIMARY KEY, code TEXT NOT NULL, code_nodot TEXT NOT NULL, description TEXT NOT NULL, active INTEGER NOT NULL DEFAULT 1);
CREATE TABLE rare_disease(orphacode INTEGER PRIMARY KEY, name TEXT NOT NULL, synonyms TEXT);
CREATE TABLE rare_cie10(orphacode INTEGER NOT NULL, cie10 TEXT NOT NULL);
CREATE TABLE alert(id INTEGER PRIMARY KEY, date TEXT, type TEXT, title TEXT, summary TEXT, url TEXT);
CREATE TABLE orphan_drug(
    id INTEGER PRIMARY KEY, region TEXT, substance TEXT, trade_name TEXT, condition TEXT, status TEXT,
    date TEXT, approved INTEGER NOT NULL DEFAULT 0, approved_indication TEXT, ref TEXT, orphacode INTEGER, dci TEXT);

-- Búsqueda de texto: sin acentos, como busca MedicalCatalog. dx_fts lleva los códigos CIE-10 con su
-- id y las enfermedades raras con 10000000 + ORPHAcode.
CREATE VIRTUAL TABLE dx_fts USING fts5(code, description, synonyms, tokenize = 'unicode61 remove_diacritics 2');
CREATE VIRTUAL TABLE alert_fts USING fts5(title, summary, tokenize = 'unicode61 remove_diacritics 2');
CREATE VIRTUAL TABLE orphan_fts USING fts5(substance, trade_name, condition, dci, tokenize = 'unicode61 remove_diacritics 2');

INSERT INTO drug_product(brand, dci, concentration, form, form_detail, presentation, units, kind, registro_sanitario, holder, country, price_median, category, source, keywords) VALUES
('PARACETAMOL', 'PARACETAMOL', '500 mg', 'Tableta', 'Tableta', 'Caja x 100 tabletas', 100, 'GENERICO', '', '', '', NULL, 'medicamento', 'DIGEMID', 'analgesico antipiretico'),
('PARACETAMOL', 'PARACETAMOL', '120 mg/5 mL', 'Jarabe', 'Jarabe', 'Frasco x 60 mL', 1, 'GENERICO', '', '', '', NULL, 'medicamento', 'DIGEMID', 'analgesico antipiretico'),
('PANADOL', 'PARACETAMOL', '500 mg', 'Tableta', 'Tableta recubierta', 'Caja x 100 tabletas', 100, 'MARCA', '', 'GlaxoSmithKline', 'Reino Unido', NULL, 'medicamento', 'DIGEMID', 'analgesico'),
('AMOXICILINA', 'AMOXICILINA', '500 mg', 'Cápsula', 'Cápsula', 'Caja x 100 cápsulas', 100, 'GENERICO', '', '', '', NULL, 'medicamento', 'DIGEMID', 'antibiotico'),
('AMOXICILINA', 'AMOXICILINA', '250 mg/5 mL', 'Suspensión', 'Polvo para suspensión oral', 'Frasco x 60 mL', 1, 'GENERICO', '', '', '', NULL, 'medicamento', 'DIGEMID', 'antibiotico'),
('AMOXIL', 'AMOXICILINA', '500 mg', 'Cápsula', 'Cápsula', 'Caja x 100 cápsulas', 100, 'MARCA', '', 'GlaxoSmithKline', 'Reino Unido', NULL, 'medicamento', 'DIGEMID', 'antibiotico'),
('IBUPROFENO', 'IBUPROFENO', '400 mg', 'Tableta', 'Tableta', 'Caja x 100 tabletas', 100, 'GENERICO', '', '', '', NULL, 'medicamento', 'DIGEMID', 'antiinflamatorio'),
('ADVIL', 'IBUPROFENO', '200 mg', 'Tableta', 'Tableta recubierta', 'Caja x 10 tabletas', 10, 'MARCA', '', 'Pfizer', 'Estados Unidos', NULL, 'medicamento', 'DIGEMID', 'antiinflamatorio'),
('DICLOFENACO SODICO', 'DICLOFENACO SODICO', '50 mg', 'Tableta', 'Tableta', 'Caja x 100 tabletas', 100, 'GENERICO', '', '', '', NULL, 'medicamento', 'DIGEMID', 'antiinflamatorio'),
('VOLTAREN', 'DICLOFENACO SODICO', '50 mg', 'Tableta', 'Tableta gastrorresistente', 'Caja x 20 tabletas', 20, 'MARCA', '', 'Novartis', 'Suiza', NULL, 'medicamento', 'DIGEMID', 'antiinflamatorio'),
('LORATADINA', 'LORATADINA', '10 mg', 'Tableta', 'Tableta', 'Caja x 100 tabletas', 100, 'GENERICO', '', '', '', NULL, 'medicamento', 'DIGEMID', 'antihistaminico'),
('AZITROMICINA', 'AZITROMICINA', '500 mg', 'Tableta', 'Tableta recubierta', 'Caja x 3 tabletas', 3, 'GENERICO', '', '', '', NULL, 'medicamento', 'DIGEMID', 'antibiotico'),
('ZITROMAX', 'AZITROMICINA', '500 mg', 'Tableta', 'Tableta recubierta', 'Caja x 3 tabletas', 3, 'MARCA', '', 'Pfizer', 'Estados Unidos', NULL, 'medicamento', 'DIGEMID', 'antibiotico'),
('OMEPRAZOL', 'OMEPRAZOL', '20 mg', 'Cápsula', 'Cápsula gastrorresistente', 'Caja x 100 cápsulas', 100, 'GENERICO', '', '', '', NULL, 'medicamento', 'DIGEMID', 'antiulceroso'),
('METFORMINA', 'METFORMINA', '850 mg', 'Tableta', 'Tableta', 'Caja x 100 tabletas', 100, 'GENERICO', '', '', '', NULL, 'medicamento', 'DIGEMID', 'antidiabetico'),
('GLUCOPHAGE', 'METFORMINA', '850 mg', 'Tableta', 'Tableta recubierta', 'Caja x 30 tabletas', 30, 'MARCA', '', 'Merck', 'Alemania', NULL, 'medicamento', 'DIGEMID', 'antidiabetico'),
('ENALAPRIL', 'ENALAPRIL', '10 mg', 'Tableta', 'Tableta', 'Caja x 100 tabletas', 100, 'GENERICO', '', '', '', NULL, 'medicamento', 'DIGEMID', 'antihipertensivo'),
('MORFINA', 'MORFINA', '10 mg/mL', 'Inyectable', 'Solución inyectable', 'Caja x 100 ampollas', 100, 'GENERICO', '', '', '', NULL, 'medicamento', 'DIGEMID', 'analgesico opioide'),
('RIVOTRIL', 'CLONAZEPAM', '2 mg', 'Tableta', 'Tableta', 'Caja x 30 tabletas', 30, 'MARCA', '', 'Roche', 'Suiza', NULL, 'medicamento', 'DIGEMID', 'anticonvulsivante');

INSERT INTO brand_alias(alias, brand) VALUES ('amoxyl', 'AMOXIL'), ('voltaren retard', 'VOLTAREN');

INSERT INTO drug_lexicon(dci, form, unit, flags, aliases) VALUES
('Paracetamol', 'Tableta', 'mg', 0, 'acetaminofen;panadol'),
('Amoxicilina', 'Cápsula', 'mg', 2, 'amoxil'),
('Ibuprofeno', 'Tableta', 'mg', 0, 'advil'),
('Diclofenaco', 'Tableta', 'mg', 0, 'diclofenaco sodico;voltaren'),
('Loratadina', 'Tableta', 'mg', 0, ''),
('Azitromicina', 'Tableta', 'mg', 2, 'zitromax'),
('Omeprazol', 'Cápsula', 'mg', 0, ''),
('Metformina', 'Tableta', 'mg', 0, 'glucophage'),
('Enalapril', 'Tableta', 'mg', 0, ''),
('Morfina', 'Inyectable', 'mg', 1, ''),
('Clonazepam', 'Tableta', 'mg', 1, 'rivotril');

-- Listas de sustancias fiscalizadas (Reglamento de Estupefacientes, Psicotrópicos y otras
-- sustancias sujetas a fiscalización sanitaria, DS 023-2001-SA).
INSERT INTO drug_condition(dci_norm, condition, list_name, source) VALUES
('morfina', 'receta_especial', 'Lista II A', 'DS 023-2001-SA'),
('clonazepam', 'receta_retenida', 'Lista IV B', 'DS 023-2001-SA');

INSERT INTO cie10(code, code_nodot, description, active) VALUES
('A09', 'A09', 'Diarrea y gastroenteritis de presunto origen infeccioso', 1),
('A90', 'A90', 'Fiebre del dengue [dengue clásico]', 1),
('B86', 'B86', 'Escabiosis', 1),
('E11', 'E11', 'Diabetes mellitus no insulinodependiente', 1),
('E11.9', 'E119', 'Diabetes mellitus no insulinodependiente, sin mención de complicación', 1),
('E84', 'E84', 'Fibrosis quística', 1),
('E84.9', 'E849', 'Fibrosis quística, sin otra especificación', 1),
('I10', 'I10', 'Hipertensión esencial (primaria)', 1),
('J00', 'J00', 'Rinofaringitis aguda [resfriado común]', 1),
('J02', 'J02', 'Faringitis aguda', 1),
('J02.0', 'J020', 'Faringitis estreptocócica', 1),
('J02.9', 'J029', 'Faringitis aguda, no especificada', 1),
('J03', 'J03', 'Amigdalitis aguda', 1),
('J03.9', 'J039', 'Amigdalitis aguda, no especificada', 1),
('J06', 'J06', 'Infecciones agudas de las vías respiratorias superiores, de sitios múltiples o no especificados', 1),
('J06.9', 'J069', 'Infección aguda de las vías respiratorias superiores, no especificada', 1),
('J18.9', 'J189', 'Neumonía, no especificada', 1),
('J45.9', 'J459', 'Asma, no especificada', 1),
('K29.7', 'K297', 'Gastritis, no especificada', 1),
('K30', 'K30', 'Dispepsia', 1),
('M54.5', 'M545', 'Lumbago no especificado', 1),
('N39.0', 'N390', 'Infección de vías urinarias, sitio no especificado', 1),
('Q87.4', 'Q874', 'Síndrome de Marfan', 1),
('R50.9', 'R509', 'Fiebre, no especificada', 1),
('R51', 'R51', 'Cefalea', 1);

INSERT INTO rare_disease(orphacode, name, synonyms) VALUES
(586, 'Fibrosis quística', 'Mucoviscidosis'),
(558, 'Síndrome de Marfan', NULL);
INSERT INTO rare_cie10(orphacode, cie10) VALUES (586, 'E84.9'), (558, 'Q87.4');

INSERT INTO alert(id, date, type, title, summary, url) VALUES
(1, '2013-08-01', 'Comunicado de seguridad',
 'Reacciones cutáneas graves poco frecuentes con paracetamol (acetaminofén)',
 'La FDA advierte que el paracetamol puede causar reacciones cutáneas raras pero graves (síndrome de Stevens-Johnson, necrólisis epidérmica tóxica, pustulosis exantemática generalizada aguda). Ante una erupción o ampollas, suspender el medicamento y acudir al médico.',
 'https://www.fda.gov/drugs/drug-safety-and-availability/drug-safety-communications');

INSERT INTO orphan_drug(region, substance, trade_name, condition, status, date, approved, approved_indication, ref, orphacode, dci) VALUES
('EU', 'Ivacaftor', 'Kalydeco', 'Tratamiento de la fibrosis quística', 'designado', '2008-07-08', 1,
 'Fibrosis quística en pacientes con ciertas mutaciones del gen CFTR', 'EU/3/08/555', 586, NULL);

INSERT INTO dx_fts(rowid, code, description, synonyms) SELECT id, code, description, '' FROM cie10 WHERE active = 1;
INSERT INTO dx_fts(rowid, code, description, synonyms) SELECT 10000000 + orphacode, 'ORPHA:' || orphacode, name, coalesce(synonyms, '') FROM rare_disease;
INSERT INTO alert_fts(rowid, title, summary) SELECT id, title, summary FROM alert;
INSERT INTO orphan_fts(rowid, substance, trade_name, condition, dci) SELECT id, substance, coalesce(trade_name, ''), condition, coalesce(dci, '') FROM orphan_drug;

INSERT INTO meta(key, value) VALUES
('schema_version', '1'),
('build_date', '2026-12-10'),
('period.prices', ''),
('attribution.digemid', 'Productos farmacéuticos: DIGEMID, Ministerio de Salud del Perú (datos públicos).'),
('attribution.cie10', 'CIE-10: Organización Mundial de la Salud / Organización Panamericana de la Salud.'),
('attribution.orphanet', 'Enfermedades raras: Orphanet, INSERM (CC BY 4.0).'),
('attribution.fda', 'Alertas: U.S. Food and Drug Administration (dominio público).'),
('attribution.ema', 'Medicamentos huérfanos: Agencia Europea de Medicamentos.');
INSERT INTO meta(key, value) SELECT 'count.drug_product', COUNT(*) FROM drug_product;
INSERT INTO meta(key, value) SELECT 'count.drug_generic', COUNT(DISTINCT dci) FROM drug_product;
INSERT INTO meta(key, value) SELECT 'count.drug_lexicon', COUNT(*) FROM drug_lexicon;
INSERT INTO meta(key, value) SELECT 'count.cie10_active', COUNT(*) FROM cie10 WHERE active = 1;
INSERT INTO meta(key, value) SELECT 'count.rare_disease', COUNT(*) FROM rare_disease;
INSERT INTO meta(key, value) SELECT 'count.alert', COUNT(*) FROM alert;
INSERT INTO meta(key, value) SELECT 'count.orphan_drug', COUNT(*) FROM orphan_drug;
